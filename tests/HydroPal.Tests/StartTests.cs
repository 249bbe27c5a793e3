/*
 * Checks what a start shows and loads. A start with no data shows onboarding, a start with a saved
 * profile shows the dashboard, and a profile and intakes written in preferences.json are migrated
 * into the UserData files.
 */
using System.Text.Json;
using HydroPal.Models;

namespace HydroPal.Tests;

public class StartTests : PhoneTest
{
    [Fact]
    public void FirstStartShowsOnboarding()
    {
        Assert.Contains("=== Welcome to HydroPal ===", Phone.Screen());
    }

    [Fact]
    public void StartWithASavedProfileShowsTheDashboard()
    {
        OnboardInLondon();
        Restart(); // this start migrates the profile into the data files

        // The second restart is the one checked, so the dashboard and the 2,200 ml goal are shown
        // after the migration has already run.
        var screen = Restart();

        Assert.Contains("=== HydroPal ===", screen);
        Assert.Contains("2,200 ml", screen);
    }

    [Fact]
    public void ProfileInTheOldPreferencesIsMigratedWithTheLast30DaysIntakes()
    {
        var user = new User(new DateTime(1990, 5, 1), 170, 60, Gender.Female);
        var intakes = new[]
        {
            new WaterIntake(250, "today"),
            new WaterIntake(300, "ten days ago") { Timestamp = DateTime.Now.AddDays(-10) },
            new WaterIntake(400, "forty days ago") { Timestamp = DateTime.Now.AddDays(-40) },
        };
        // preferences.json holds each value as a JSON string, so the user and the intakes are
        // serialised twice. The forty-day-old intake is the one outside the 30 days that migration
        // keeps.
        File.WriteAllText(Path.Combine(Data, "preferences.json"), JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["user_data"] = JsonSerializer.Serialize(user),
            ["water_intake_data"] = JsonSerializer.Serialize(intakes),
        }));

        Assert.Contains("=== HydroPal ===", Phone.Screen());

        var migratedUser = JsonSerializer.Deserialize<User>(File.ReadAllText(UserDataFile("user_data.json")))!;
        Assert.Equal(60, migratedUser.Weight);
        var migratedIntakes = JsonSerializer.Deserialize<List<WaterIntake>>(File.ReadAllText(UserDataFile("water_intake_data.json")))!;
        Assert.Equal(new[] { "ten days ago", "today" }, migratedIntakes.Select(i => i.Note).Order());
        Assert.Equal(DateTime.Today.AddDays(-10), migratedIntakes.Single(i => i.Note == "ten days ago").Timestamp.Date);
    }
}
