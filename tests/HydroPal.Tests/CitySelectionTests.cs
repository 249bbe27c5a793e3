/*
 * Checks the city page that follows onboarding. A known city reaches the dashboard with a
 * humidity-raised goal and is stored in preferences.json. An empty or unknown city stays on Select
 * City with its error, and the location path ends in the settings dialogs.
 */
namespace HydroPal.Tests;

public class CitySelectionTests : PhoneTest
{
    [Fact]
    public void KnownCityIsSavedAdjustsTheGoalAndOpensTheDashboard()
    {
        var screen = OnboardInLondon();

        Assert.Contains("=== HydroPal ===", screen);
        Assert.Contains("London", screen);
        Assert.Contains("Light Rain, 12°C, 82% humidity", screen);
        Assert.Contains("2,200 ml", screen); // 2,100 ml + 5% for humidity
        Assert.Contains("\"last_known_city\":\"London\"", File.ReadAllText(Path.Combine(Data, "preferences.json")));
    }

    [Theory]
    [InlineData("", "请输入城市名称")]
    [InlineData("Atlantis", "未找到城市")]
    public void EmptyOrUnknownCityShowsItsError(string city, string error)
    {
        Onboard();

        var screen = Do($"set CityEntry {city}", "tap Save City");

        Assert.Contains("=== Select City ===", screen);
        Assert.Contains(error, screen);
    }

    [Fact]
    public void UsingTheLocationEndsInLocationServicesNotEnabled()
    {
        // The profile is saved by hand rather than through Onboard, because Onboard answers No to
        // the location question that this test answers Yes.
        Do("set HeightEntry 180", "set WeightEntry 70", "tap Save Profile");

        var screen = Do("answer Yes");

        Assert.Contains("+-- Location Services Not Enabled --", screen);
        Assert.Contains("Please manually open device settings", Do("answer Open Settings"));
        Assert.Contains("[CityEntry:", Do("answer OK"));
    }
}
