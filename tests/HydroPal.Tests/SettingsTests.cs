/*
 * Exercises the Settings tab after onboarding in London. It covers profile validation and update,
 * reminder scheduling, theme switches and text-contrast resources, backup and restore of the data
 * files, and what resuming reloads. Assertions read the rendered screen and also state outside it:
 * LocalNotificationCenter's scheduled list, Application.Current resources and preferences.json.
 */
using Plugin.LocalNotification;

namespace HydroPal.Tests;

public class SettingsTests : PhoneTest
{
    private string OpenSettings()
    {
        OnboardInLondon();
        return Do("tab Settings");
    }

    [Fact]
    public void ProfileUpdateIsValidatedAndSaved()
    {
        // The goal entry is prefilled with the weather-adjusted 2,200 ml.
        Assert.Contains("[DailyGoalEntry: 2200]", OpenSettings());

        Assert.Contains("Please enter a valid daily water goal.", Do("set DailyGoalEntry none", "tap Update Profile"));
        Assert.Contains("Please enter a valid weight.", Do("set WeightEntry -1", "tap Update Profile"));
        var screen = Do("set WeightEntry 80", "set DailyGoalEntry 2600", "set GenderPicker Female", "tap Update Profile");

        Assert.Contains("Profile updated successfully.", screen);
        var home = Do("answer OK", "tab Home");
        Assert.Contains("London", home); // the city and weather adjustment are kept
        // The typed 2,600 ml goal plus 5% for London's 82% humidity is 2,730, which rounds to
        // 2,700.
        Assert.Contains("2,700 ml", home);
    }

    [Fact]
    public void RemindersAreScheduledAtTheIntervalAndCancelled()
    {
        OpenSettings();
        // Start is two whole minutes after now, so the first reminder is still in the future when
        // scheduled. End is two hours later, or 23:59 when two hours would pass midnight.
        var start = DateTime.Today.AddMinutes(Math.Floor(DateTime.Now.TimeOfDay.TotalMinutes) + 2);
        var end = start.AddHours(2) < DateTime.Today.AddDays(1) ? start.AddHours(2) : DateTime.Today.AddMinutes(23 * 60 + 59);

        Do($"set StartTimePicker {start:HH:mm}", $"set EndTimePicker {end:HH:mm}", "set IntervalPicker 30 minutes", "tap Update Reminders", "answer OK");
        Assert.Empty(LocalNotificationCenter.Current.Scheduled); // reminders are off
        Do("set RemindersSwitch on");

        var expected = new List<DateTime>();
        // There is one time every 30 minutes from start to end inclusive. For example, a 10:02
        // start and a 12:02 end give five times.
        for (var time = start; time <= end; time = time.AddMinutes(30)) expected.Add(time);
        Assert.Equal(expected, LocalNotificationCenter.Current.Scheduled.Select(n => n.Schedule.NotifyTime!.Value));
        Assert.Contains("Notification 1 at", Do("notifications"));
        Do("set RemindersSwitch off");
        Assert.Empty(LocalNotificationCenter.Current.Scheduled);
    }

    [Fact]
    public void ReminderEndBeforeStartShowsItsError()
    {
        OpenSettings();

        var screen = Do("set StartTimePicker 20:00", "set EndTimePicker 09:00", "tap Update Reminders");

        Assert.Contains("Start time must be before end time.", screen);
    }

    [Fact]
    public void AutoThemeFollowsTheSystemTheme()
    {
        Assert.Contains("theme: Light", OpenSettings());

        var screen = Do("theme dark");

        Assert.Contains("theme: Dark", screen);
        Assert.Contains("\"DarkMode\":true", File.ReadAllText(Path.Combine(Data, "preferences.json")));
    }

    [Fact]
    public void DarkModeAndTextContrastSetTheThemeAndColours()
    {
        OpenSettings();

        var screen = Do("set AutoThemeSwitch off", "set DarkModeSwitch on");

        Assert.Contains("theme: Dark", screen);
        Assert.Contains("theme: Dark", Do("theme light")); // no longer follows the system
        Do("set TextContrastSlider 100");
        // With dark mode on and contrast at 100, the white resource becomes opaque white and the
        // accent becomes a light cyan.
        Assert.Equal(Color.FromRgba(255, 255, 255, 255), Application.Current!.Resources["HighContrastWhite"]);
        Assert.Equal(Color.FromRgb(200, 255, 255), Application.Current.Resources["HighContrastAccent"]);
        Assert.Contains("theme: Light", Do("set DarkModeSwitch off", "set TextContrastSlider 0"));
        // With light mode and contrast at 0, the Black resource is black at 70% opacity.
        Assert.Equal(Color.FromRgba(0, 0, 0, 0.7), Application.Current.Resources["Black"]);
        Do("set DarkModeSwitch on", "set AutoThemeSwitch on");
        Assert.Contains("theme: Dark", Do("theme dark")); // follows the system again
        Assert.Contains("\"AutoTheme\":true", File.ReadAllText(Path.Combine(Data, "preferences.json")));
    }

    [Fact]
    public void BackupWritesTheDataFilesAndRestoreCopiesThemBack()
    {
        OnboardInLondon();
        Do("tap 350 ml");
        Restart(); // the start migrates the profile and intakes into the data files
        var backup = Path.Combine(Data, "files", "Backup");
        File.Delete(UserDataFile("water_intake_data.json"));

        // Restore is tried before any backup has been written.
        Assert.Contains("No valid backup files found", Do("tab Settings", "tap Restore User Data", "answer Yes"));
        Assert.Contains("Backup Successful", Do("answer OK", "tap Backup User Data"));
        Assert.True(File.Exists(Path.Combine(backup, "user_data.json")));
        // Emptying the user file lets the later check show that restore copied the backed-up
        // profile, with its 70 kg weight, back in.
        File.WriteAllText(UserDataFile("user_data.json"), "");
        Assert.Contains("+-- Restore Data --", Do("answer OK", "tap Restore User Data"));
        Assert.Contains("User data has been successfully restored", Do("answer Yes"));
        Assert.Contains("\"Weight\": 70", File.ReadAllText(UserDataFile("user_data.json")));
    }

    [Fact]
    public void ResumeReloadsTheThemeAndSchedulesRemindersAgain()
    {
        OpenSettings();
        Do("set StartTimePicker 00:00", "set EndTimePicker 23:59", "set IntervalPicker 30 minutes", "tap Update Reminders", "answer OK", "set RemindersSwitch on");
        var scheduled = LocalNotificationCenter.Current.Scheduled.Count;
        Do("sleep");
        // Notifications are cancelled and dark mode is set directly in Preferences while the app
        // sleeps. The dark theme and the same reminder count can then only come from what resume
        // reloads.
        LocalNotificationCenter.Current.CancelAll();
        Preferences.Set("AutoTheme", false);
        Preferences.Set("DarkMode", true);

        var screen = Do("resume");

        Assert.Contains("theme: Dark", screen);
        Assert.Equal(scheduled, LocalNotificationCenter.Current.Scheduled.Count);
    }
}
