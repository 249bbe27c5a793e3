/*
 * Calls the services directly, without the page flow, on the preferences and data folder that the
 * phone set up in the constructor. It covers UserService's weather adjustment,
 * EnhancedUserService's recommended goal and completeness check, and the daily and weekly
 * summaries from preferences and from the data files. It also covers a migration that meets a
 * corrupt data file.
 */
using System.Text.Json;
using HydroPal.Models;
using HydroPal.Services;

namespace HydroPal.Tests;

/// <summary>The rules under the jobs, on the phone's preferences and files.</summary>
public class ServiceRuleTests : PhoneTest
{
    /// <summary>
    /// Reading the screen creates the phone, which PhoneTest builds lazily, so Preferences and the
    /// data folder exist before any service is built.
    /// </summary>
    public ServiceRuleTests() => Phone.Screen();

    private static WeatherData WeatherAt(int temperature) => new() { Current = new Current { Temperature = temperature, Humidity = 50 } };

    [Fact]
    public async Task WeatherUpdatesStartFromTheBaseGoalAndStopWhenAdjustmentIsOff()
    {
        var users = new UserService(new WeatherService());
        users.UpdateUserProfile(new DateTime(1990, 1, 1), 180, 70, Gender.Male); // base 2,100 ml

        // Running the update twice shows that each call works from BaseWaterGoal rather than from
        // the last DailyWaterGoal.
        await users.UpdateWaterGoalBasedOnWeatherAsync(WeatherAt(35));
        await users.UpdateWaterGoalBasedOnWeatherAsync(WeatherAt(35));
        Assert.Equal(2500, users.CurrentUser.DailyWaterGoal); // 2,520 rounded, not compounded

        // With adjustment off, a 0°C update, which would otherwise lower the goal, leaves both
        // goals as they were.
        users.SetWeatherAdjustment(false);
        await users.UpdateWaterGoalBasedOnWeatherAsync(WeatherAt(0));
        Assert.Equal(2500, users.CurrentUser.DailyWaterGoal);
        Assert.Equal(2100, users.CurrentUser.BaseWaterGoal);
    }

    [Theory]
    [InlineData(25, Gender.Male, 0, 2500)]     // 2,100 ml + 10% for youth + 10% for men = 2,541
    [InlineData(40, Gender.Female, 0, 1900)]   // - 10% for women
    [InlineData(60, Gender.Other, 0, 1900)]    // - 10% past 55
    [InlineData(40, Gender.Other, 2800, 2800)] // the user's own goal
    public async Task EnhancedProfileRecommendsAGoalByAgeAndGender(int age, Gender gender, double ownGoal, double goal)
    {
        var users = new EnhancedUserService(new UserDataService(), new WeatherService());

        await users.UpdateUserProfileAsync(DateTime.Today.AddYears(-age), 175, 70, gender, ownGoal);

        Assert.Equal(goal, users.CurrentUser.BaseWaterGoal);
        Assert.Equal(goal, users.CurrentUser.DailyWaterGoal);
        Assert.True(users.IsUserProfileComplete());
    }

    [Fact]
    public async Task EnhancedProfileIsIncompleteWithoutBirthDateOrWeight()
    {
        var users = new EnhancedUserService(new UserDataService(), new WeatherService());
        Assert.False(users.IsUserProfileComplete());

        await users.SaveUserAsync(new User { Height = 170, Weight = 60 });
        Assert.False(users.IsUserProfileComplete());

        await users.SaveUserAsync(new User { DateOfBirth = new DateTime(1990, 1, 1), Height = 170 });
        Assert.False(users.IsUserProfileComplete());
    }

    /// <summary>
    /// Each intake is stamped at noon on its day, so the day it falls on does not shift with the
    /// time the test runs.
    /// </summary>
    private static List<WaterIntake> IntakesDaysAgo(params (int Days, double Amount)[] intakes) =>
        intakes.Select(i => new WaterIntake(i.Amount) { Timestamp = DateTime.Today.AddDays(-i.Days).AddHours(12) }).ToList();

    [Fact]
    public void DailyAndWeeklySummariesCountTheirDays()
    {
        Preferences.Set("water_intake_data", JsonSerializer.Serialize(IntakesDaysAgo((0, 1500), (0, 1000), (6, 400), (7, 900))));
        var intakes = new WaterIntakeService();

        var today = intakes.GetDailySummary(DateTime.Now, 2000);
        Assert.Equal(2500, today.TotalAmount);
        Assert.Equal(100, today.CompletionPercentage); // capped

        var week = intakes.GetWeeklySummary(2000);
        Assert.Equal(Enumerable.Range(0, 7).Select(d => DateTime.Today.AddDays(d - 6)), week.Select(s => s.Date));
        // The week runs from six days ago to today. The intake seven days ago falls outside it,
        // 400 ml lands in the first slot and both of today's intakes land in the last. 400 of
        // 2,000 ml gives the 20% checked next.
        Assert.Equal(new double[] { 400, 0, 0, 0, 0, 0, 2500 }, week.Select(s => s.TotalAmount));
        Assert.Equal(20, week[0].CompletionPercentage);
    }

    [Fact]
    public async Task MigrationOntoACorruptIntakeFileFailsAndKeepsTheFile()
    {
        new UserService(new WeatherService()).UpdateUserProfile(new DateTime(1990, 1, 1), 180, 70, Gender.Male);
        Preferences.Set("water_intake_data", JsonSerializer.Serialize(IntakesDaysAgo((1, 700))));
        // The preferences still hold a profile and an intake, so the migration has data to move,
        // but the intake data file already exists and cannot be parsed.
        File.WriteAllText(UserDataFile("water_intake_data.json"), "{corrupt");
        var files = new UserDataService();
        var migration = new DataMigrationService(new UserService(new WeatherService()), new WaterIntakeService(),
            new EnhancedUserService(files, new WeatherService()), new EnhancedWaterIntakeService(files));

        var (success, _) = await migration.MigrateAllDataAsync();

        Assert.False(success);
        Assert.Equal("{corrupt", File.ReadAllText(UserDataFile("water_intake_data.json")));
    }

    [Fact]
    public async Task SummariesFromTheDataFilesCountTheirDays()
    {
        var files = new UserDataService();
        await files.SaveWaterIntakeDataAsync(IntakesDaysAgo((0, 300), (1, 700), (8, 900)));

        Assert.Equal(300, (await files.GetDailySummaryAsync(DateTime.Today, 2000)).TotalAmount);
        var week = await files.GetWeeklySummaryAsync(2000);
        // Yesterday's 700 ml sits in the sixth slot, and the intake from eight days ago is outside
        // the seven-day window.
        Assert.Equal(new double[] { 0, 0, 0, 0, 0, 700, 300 }, week.Select(s => s.TotalAmount));
    }
}
