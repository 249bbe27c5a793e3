using DeviceStandIn;
using Plugin.LocalNotification;
using WeatherServer;

namespace HydroPal.Tests;

/// <summary>Runs the app on the phone stand-in, in a fresh data folder, against the weather API stand-in.</summary>
public abstract class PhoneTest : IDisposable
{
    protected readonly string Data = Directory.CreateTempSubdirectory("hydropal-").FullName;
    protected WeatherApiServer Weather = new();
    private Phone? _phone;

    protected PhoneTest()
    {
        Environment.SetEnvironmentVariable("WEATHER_API_URL", Weather.Url);
        LocalNotificationCenter.Current.CancelAll();
    }

    protected Phone Phone => _phone ??= new Phone(Data);

    protected string UserDataFile(string name) => Path.Combine(Data, "files", "UserData", name);

    /// <summary>Runs the commands in order and returns the last screen.</summary>
    protected string Do(params string[] commands)
    {
        var screen = Phone.Screen();
        foreach (var command in commands) screen = Phone.Execute(command);
        return screen;
    }

    /// <summary>Switches the phone off and on again with the same data.</summary>
    protected string Restart()
    {
        _phone?.Dispose();
        _phone = null;
        return Phone.Screen();
    }

    /// <summary>Onboarding with a 70 kg profile (goal 2,100 ml), then the city page's location question answered No.</summary>
    protected string Onboard(string goal = "") =>
        Do("set HeightEntry 180", "set WeightEntry 70", $"set DailyGoalEntry {goal}", "tap Save Profile", "answer No");

    /// <summary>Onboarding finished with London (12°C, 82% humidity: goal 2,200 ml).</summary>
    protected string OnboardInLondon()
    {
        Onboard();
        return Do("set CityEntry London", "tap Save City");
    }

    public void Dispose()
    {
        _phone?.Dispose();
        Weather.Dispose();
        Environment.SetEnvironmentVariable("WEATHER_API_URL", null);
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
