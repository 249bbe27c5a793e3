/*
 * Checks the welcome page's profile form. Each invalid height, weight or goal shows its message,
 * stays on the page and writes no user_data to preferences.json. A valid form opens city
 * selection, and skipping the city shows the typed goal or the one computed from 70 kg, with no
 * location.
 */
namespace HydroPal.Tests;

public class OnboardingTests : PhoneTest
{
    [Theory]
    [InlineData("", "70", "", "Please enter a valid height.")]
    [InlineData("180", "0", "", "Please enter a valid weight.")]
    [InlineData("180", "70", "0", "If specified, daily water goal must be a positive number.")]
    public void BadInputShowsItsErrorAndSavesNothing(string height, string weight, string goal, string error)
    {
        var screen = Do($"set HeightEntry {height}", $"set WeightEntry {weight}", $"set DailyGoalEntry {goal}", "tap Save Profile");

        Assert.Contains("=== Welcome to HydroPal ===", screen);
        Assert.Contains(error, screen);
        Assert.DoesNotContain("user_data", File.ReadAllText(Path.Combine(Data, "preferences.json")));
    }

    [Theory]
    [InlineData("", "2,100 ml")]      // computed from 70 kg
    [InlineData("2500", "2,500 ml")]  // typed
    public void GoodInputSavesTheProfileAndOpensCitySelection(string goal, string shown)
    {
        Assert.Contains("=== Select City ===", Onboard(goal));

        var screen = Do("tap Skip for now");

        Assert.Contains(shown, screen);
        Assert.Contains("<Set Your Location>", screen);
    }
}
