using HydroPal.Models;
using HydroPal.Services;

// The app keeps static state (Application.Current, Preferences, routes), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HydroPal.Tests;

public class RuleTests
{
    [Theory]
    [InlineData(30, 70, 2100)]   // 30 ml per kg
    [InlineData(30, 68.4, 2100)] // 2052 rounds to the nearest 100 ml
    [InlineData(70, 70, 1900)]   // past 65: 2100 less 10% = 1890, rounded
    [InlineData(65, 70, 2100)]   // 65 itself is not past 65
    public void NewUserGoalComesFromWeightAndAge(int age, double weight, double goal)
    {
        var user = new User(DateTime.Today.AddYears(-age), 175, weight, Gender.Female);

        Assert.Equal(goal, user.BaseWaterGoal);
        Assert.Equal(goal, user.DailyWaterGoal);
    }

    [Theory]
    [InlineData(31, 50, 2400)]  // hot: +20%
    [InlineData(30, 50, 2200)]  // 30 is warm, not hot: +10%
    [InlineData(26, 50, 2200)]  // warm
    [InlineData(25, 50, 2000)]  // mild: unchanged
    [InlineData(4, 50, 1900)]   // cold: -5%
    [InlineData(20, 71, 2100)]  // humid: +5%
    [InlineData(31, 80, 2500)]  // hot and humid: 2000 * 1.2 * 1.05 = 2520, rounded
    public void WeatherAdjustsTheGoal(int temperature, int humidity, double expected)
    {
        var weather = new WeatherData { Current = new Current { Temperature = temperature, Humidity = humidity } };

        Assert.Equal(expected, new WeatherService().AdjustWaterIntakeBasedOnWeather(2000, weather));
    }

    [Fact]
    public void NoWeatherLeavesTheGoal()
    {
        Assert.Equal(2050, new WeatherService().AdjustWaterIntakeBasedOnWeather(2050, null!));
    }
}
