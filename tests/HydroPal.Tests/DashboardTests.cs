/*
 * Exercises the dashboard after onboarding in London, whose goal is 2,200 ml. It covers the
 * quick-add buttons, the Add Water prompts, the progress percentage, the one-time goal
 * celebration, and the details page with its delete confirmation. Each test asserts on rendered
 * strings in the screen text that Do returns.
 */
namespace HydroPal.Tests;

public class DashboardTests : PhoneTest
{
    /// <summary>
    /// The search starts at the Today's Water Intake heading, so any earlier match of the same text
    /// on the screen is skipped. Comparing two results gives their order in the intake list.
    /// </summary>
    private static int Row(string screen, string text) => screen.IndexOf(text, screen.IndexOf("Today's Water Intake"));

    [Fact]
    public void QuickAddsShowNewestFirstWithProgress()
    {
        OnboardInLondon();

        var screen = Do("tap 200 ml", "tap 350 ml");

        Assert.True(Row(screen, "350 ml") < Row(screen, "200 ml"));
        Assert.Contains("25%", screen); // 550 of 2,200 ml
        Assert.Contains("[progress: 25%]", screen);
    }

    [Fact]
    public void AddWaterTakesAnAmountAndANote()
    {
        OnboardInLondon();

        Assert.Contains("+-- Add Note --", Do("tap Add Water", "answer 300"));
        var screen = Do("answer After lunch");

        Assert.Contains("300 ml", screen);
        Assert.Contains("After lunch", screen);
    }

    [Theory]
    [InlineData("lots")]
    [InlineData("Cancel")]
    public void AddWaterWithANonNumberOrCancelAddsNothing(string answer)
    {
        OnboardInLondon();

        var screen = Do("tap Add Water", $"answer {answer}");

        Assert.Contains("No water intake recorded today", screen);
        Assert.DoesNotContain("+--", screen);
    }

    [Fact]
    public void PassingTheGoalCelebratesOnce()
    {
        OnboardInLondon();
        // 2,000 ml with the note skipped leaves the total just under the 2,200 ml goal, so the
        // following 200 ml tap is the one that crosses it.
        Do("tap Add Water", "answer 2000", "answer Skip");

        var screen = Do("tap 200 ml");

        Assert.Contains("(over the app)", screen);
        Assert.Contains("Congratulations!", screen);
        screen = Do("tap Continue");
        Assert.Contains("=== HydroPal ===", screen);
        Assert.Contains("100%", screen);
        Assert.DoesNotContain("Congratulations!", Do("tap 200 ml"));
    }

    [Fact]
    public void DetailsShowTheIntakeAndDeleteRemovesIt()
    {
        OnboardInLondon();
        Do("tap Add Water", "answer 300", "answer With tea", "tap 200 ml");

        // Intakes show newest first, so the second info button belongs to the 300 ml intake added
        // before the 200 ml one.
        var screen = Do("tap i 2");

        Assert.Contains("=== Water Details ===", screen);
        Assert.Contains("300 ml", screen);
        Assert.Contains(DateTime.Now.ToString("MMM dd, yyyy"), screen);
        Assert.Contains("With tea", screen);
        Assert.Contains("Water intake record deleted", Do("tap Delete", "answer Delete"));
        screen = Do("answer OK");
        Assert.Contains("=== HydroPal ===", screen);
        Assert.DoesNotContain("300 ml", screen);
        Assert.Contains("200 ml", screen);
    }

    [Fact]
    public void CancellingTheDeleteKeepsTheIntake()
    {
        OnboardInLondon();
        Do("tap 350 ml", "tap i");

        var screen = Do("tap Delete", "answer Cancel");

        Assert.Contains("=== Water Details ===", screen);
        Assert.Contains("350 ml", Do("back"));
    }
}
