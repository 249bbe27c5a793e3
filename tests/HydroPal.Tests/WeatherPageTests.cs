/*
 * Checks the Weather tab. It shows an error panel when the weather server is down or the saved
 * city is unknown, and it shows the city's conditions after Refresh once a server is back. Change
 * City returns to city selection with a new heat-adjusted goal.
 */
using System.Text.Json;
using HydroPal.Models;
using WeatherServer;

namespace HydroPal.Tests;

public class WeatherPageTests : PhoneTest
{
    [Fact]
    public void WeatherTabShowsTheSavedCityAndRefreshUpdatesIt()
    {
        OnboardInLondon();
        Weather.Dispose();

        var screen = Do("tab Weather");

        Assert.Contains("Unable to get weather data", screen);
        // The new server gets its own URL, so the environment variable is updated before Refresh
        // for the app to reach it.
        Weather = new WeatherApiServer();
        Environment.SetEnvironmentVariable("WEATHER_API_URL", Weather.Url);
        screen = Do("tap Refresh");
        Assert.Contains("Home  [Weather]  Settings", screen);
        Assert.Contains("London", screen);
        Assert.Contains("12°C", screen);
        Assert.Contains("Light Rain", screen);
        Assert.Contains("82%", screen);
        Assert.DoesNotContain("Unable to get weather data", screen);
    }

    [Fact]
    public void UnknownSavedCityShowsTheErrorPanel()
    {
        var user = new User(new DateTime(1990, 5, 1), 170, 60, Gender.Female) { City = "Atlantis" };
        // Writing preferences.json before the phone starts gives a profile with an unknown city
        // without going through onboarding.
        File.WriteAllText(Path.Combine(Data, "preferences.json"),
            JsonSerializer.Serialize(new Dictionary<string, string> { ["user_data"] = JsonSerializer.Serialize(user) }));

        var screen = Do("tab Weather");

        Assert.Contains("Unable to get weather data", screen);
        Assert.Contains("<Retry>", screen);
    }

    [Fact]
    public void ChangeCityOpensCitySelection()
    {
        OnboardInLondon();

        var screen = Do("tab Weather", "tap Change City");

        Assert.Contains("=== Select City ===", screen);
        screen = Do("answer No", "set CityEntry Dubai", "tap Save City");
        Assert.Contains("Sunny, 38°C, 45% humidity", screen);
        Assert.Contains("2,500 ml", screen); // 2,100 ml + 20% for heat
    }
}
