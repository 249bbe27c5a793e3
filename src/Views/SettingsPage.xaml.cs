using HydroPal.Models;
using HydroPal.Services;
using System.Runtime.CompilerServices;
using Plugin.LocalNotification;

namespace HydroPal.Views;

public partial class SettingsPage : ContentPage
{
    private readonly UserService _userService;
    private readonly ReminderService _reminderService;
    private readonly UserDataService _userDataService;
    private readonly EnhancedUserService _enhancedUserService;
    private readonly ThemeService _themeService;
    private const string DARK_MODE_KEY = "DarkMode";
    private const string TEXT_CONTRAST_KEY = "TextContrast";
    
    public bool RemindersEnabled { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public int IntervalIndex { get; set; }
    public bool IsDarkMode { get; set; }
    public double TextContrast { get; set; }
    public bool IsAutoThemeEnabled { get; set; }
    public bool IsManualThemeEnabled => !IsAutoThemeEnabled;
    
    // Today's date, used as the latest selectable birth date
    public DateTime Today { get; } = DateTime.Today;

    /// <summary>
    /// Each entry matches the IntervalPicker item at the same index, so the two lists must keep the
    /// same order and length. For example, index 2 is "2 hours", which is 120 minutes.
    /// </summary>
    private readonly int[] _intervalValues = new[] { 30, 60, 120, 180, 240 };

    public SettingsPage(
        UserService userService,
        ReminderService reminderService,
        UserDataService userDataService,
        EnhancedUserService enhancedUserService,
        ThemeService themeService)
    {
        InitializeComponent();
        _userService = userService;
        _reminderService = reminderService;
        _userDataService = userDataService;
        _enhancedUserService = enhancedUserService;
        _themeService = themeService;
        
        // The page's properties raise no change notifications, so they are filled in before
        // BindingContext is assigned; the bindings then read the loaded values when they first
        // attach.
        LoadSettings();
        LoadAppearanceSettings();
        BindingContext = this;
    }

    private void LoadSettings()
    {
        // Load user profile data
        if (_userService.IsUserProfileComplete() && _userService.CurrentUser != null)
        {
            var user = _userService.CurrentUser;
            BirthDatePicker.Date = user.DateOfBirth;
            HeightEntry.Text = user.Height.ToString();
            WeightEntry.Text = user.Weight.ToString();
            DailyGoalEntry.Text = user.DailyWaterGoal.ToString();
            
            // Set gender selection
            switch (user.Gender)
            {
                case Gender.Male:
                    GenderPicker.SelectedIndex = 0;
                    break;
                case Gender.Female:
                    GenderPicker.SelectedIndex = 1;
                    break;
                default:
                    GenderPicker.SelectedIndex = 2;
                    break;
            }
        }

        // Load reminder settings
        RemindersEnabled = _reminderService.RemindersEnabled;
        StartTime = _reminderService.ReminderStartTime;
        EndTime = _reminderService.ReminderEndTime;
        
        // Find matching interval value
        var currentInterval = _reminderService.ReminderIntervalMinutes;
        // A stored interval that is not in the table falls back to 60 minutes. A stored value of
        // 45, for example, shows as "1 hour", and saving writes back 60.
        IntervalIndex = 1; // Default to 1 hour
        
        for (int i = 0; i < _intervalValues.Length; i++)
        {
            if (_intervalValues[i] == currentInterval)
            {
                IntervalIndex = i;
                break;
            }
        }
    }

    private void LoadAppearanceSettings()
    {
        IsDarkMode = _themeService.IsDarkMode;
        TextContrast = _themeService.TextContrast;
        IsAutoThemeEnabled = _themeService.IsAutoThemeEnabled;
        
        // Ensure UI controls state matches settings
        DarkModeSwitch.IsToggled = IsDarkMode;
        TextContrastSlider.Value = TextContrast;
        AutoThemeSwitch.IsToggled = IsAutoThemeEnabled;
        
        // Set control states
        UpdateManualThemeControlState();
    }
    
    private void UpdateManualThemeControlState()
    {
        // Enable or disable manual theme controls based on auto theme setting; the Dark Mode row's
        // IsEnabled is bound to IsManualThemeEnabled, and a disabled row disables its switch too.
        DarkModeSwitch.IsEnabled = !IsAutoThemeEnabled;
        OnPropertyChanged(nameof(IsManualThemeEnabled));
    }

    private void OnUpdateProfileClicked(object sender, EventArgs e)
    {
        // This hides an earlier validation message, so only the current problem is shown.
        ErrorLabel.IsVisible = false;

        // The input is parsed with the current culture, so the decimal separator follows the
        // device locale. Zero and negative values are rejected.
        if (!double.TryParse(HeightEntry.Text, out double height) || height <= 0)
        {
            ShowError("Please enter a valid height.");
            return;
        }

        if (!double.TryParse(WeightEntry.Text, out double weight) || weight <= 0)
        {
            ShowError("Please enter a valid weight.");
            return;
        }

        if (!double.TryParse(DailyGoalEntry.Text, out double dailyGoal) || dailyGoal <= 0)
        {
            ShowError("Please enter a valid daily water goal.");
            return;
        }

        // An unselected picker, with SelectedIndex -1, is saved as Gender.Other.
        Gender gender = GenderPicker.SelectedIndex switch
        {
            0 => Gender.Male,
            1 => Gender.Female,
            _ => Gender.Other
        };

        _userService.UpdateUserProfile(
            BirthDatePicker.Date ?? DateTime.Today,
            height,
            weight,
            gender,
            dailyGoal);

        // The alert is not awaited, so the handler returns before the user dismisses it.
        DisplayAlert("Success", "Profile updated successfully.", "OK");
    }

    private void OnUpdateRemindersClicked(object sender, EventArgs e)
    {
        // Hides an earlier error, as Update Profile does.
        ErrorLabel.IsVisible = false;

        // Equal times are rejected, and so is a window that crosses midnight, such as 22:00 to
        // 06:00, because StartTime is not below EndTime.
        if (StartTime >= EndTime)
        {
            ShowError("Start time must be before end time.");
            return;
        }

        // The index comes from the picker binding and must stay within 0 to 4 to index into
        // _intervalValues.
        int intervalMinutes = _intervalValues[IntervalIndex];

        _reminderService.UpdateReminderSettings(StartTime, EndTime, intervalMinutes);
        DisplayAlert("Success", "Reminder settings updated successfully.", "OK");
    }
    
    private void OnRemindersSwitchToggled(object sender, ToggledEventArgs e)
    {
        // This takes effect as soon as the switch changes. The time and interval settings need the
        // Update Reminders button instead.
        _reminderService.EnableReminders(e.Value);
    }
    
    // Dark Mode switch handling
    private void OnDarkModeSwitchToggled(object sender, ToggledEventArgs e)
    {
        // The switch is disabled while auto theme is on, so a toggle then is the page's own sync
        // and must not turn auto theme off through SetDarkMode.
        if (IsAutoThemeEnabled)
            return;

        try 
        {
            // Update property value
            IsDarkMode = e.Value;
            
            // Update theme and settings
            _themeService.SetDarkMode(IsDarkMode);
        }
        catch (Exception ex)
        {
            // Log error
            Console.WriteLine($"Error switching theme: {ex.Message}");
            
            // Recover control state to match current setting
            DarkModeSwitch.IsToggled = _themeService.IsDarkMode;
        }
    }
    
    // Text Contrast slider handling
    private void OnTextContrastChanged(object sender, ValueChangedEventArgs e)
    {
        try 
        {
            // Update property value
            TextContrast = e.NewValue;
            
            // Update theme and settings
            _themeService.SetTextContrast(TextContrast);
        }
        catch (Exception ex)
        {
            // Log error
            Console.WriteLine($"Error adjusting text contrast: {ex.Message}");
            
            // Recover control state to match current setting
            TextContrastSlider.Value = _themeService.TextContrast;
        }
    }

    // Auto Theme switch handling
    private void OnAutoThemeSwitchToggled(object sender, ToggledEventArgs e)
    {
        try
        {
            // Update property value
            IsAutoThemeEnabled = e.Value;
            
            // Update theme and settings
            _themeService.SetAutoTheme(IsAutoThemeEnabled);
            
            // Update UI controls state
            UpdateManualThemeControlState();
            
            // Refresh the dark mode switch to match the current theme
            IsDarkMode = _themeService.IsDarkMode;
            // With auto theme on, the service decides dark mode; OnDarkModeSwitchToggled ignores this sync.
            DarkModeSwitch.IsToggled = IsDarkMode;
        }
        catch (Exception ex)
        {
            // Log error
            Console.WriteLine($"Error switching auto theme: {ex.Message}");
            
            // Recover control state to match current setting
            AutoThemeSwitch.IsToggled = _themeService.IsAutoThemeEnabled;
        }
    }

    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }
    
    // Backup data button handling
    private async void OnBackupDataClicked(object sender, EventArgs e)
    {
        try
        {
            // Get backup directory path
            var backupPath = Path.Combine(FileSystem.AppDataDirectory, "Backup");
            
            // Execute backup
            bool success = await _enhancedUserService.BackupUserDataAsync(backupPath);
            
            if (success)
            {
                await DisplayAlert("Backup Successful", $"User data has been successfully backed up to: {backupPath}", "OK");
            }
            else
            {
                await DisplayAlert("Backup Failed", "Unable to backup user data. Please try again later.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Backup Error", $"An error occurred during backup: {ex.Message}", "OK");
        }
    }
    
    // Restore data button handling
    private async void OnRestoreDataClicked(object sender, EventArgs e)
    {
        try
        {
            // First confirm with user
            bool confirm = await DisplayAlert("Restore Data", "Restoring data will overwrite all current user data and water intake records. Are you sure you want to continue?", "Yes", "Cancel");
            
            if (!confirm)
                return;
                
            // Get backup directory path
            var backupPath = Path.Combine(FileSystem.AppDataDirectory, "Backup");
            
            // Check if backup directory and file exist
            if (!Directory.Exists(backupPath) || !File.Exists(Path.Combine(backupPath, "user_data.json")))
            {
                await DisplayAlert("Restore Failed", "No valid backup files found", "OK");
                return;
            }
            
            // Execute restore
            bool success = await _enhancedUserService.RestoreUserDataAsync(backupPath);
            
            if (success)
            {
                await DisplayAlert("Restore Successful", "User data has been successfully restored", "OK");
                
                // Reload settings page
                LoadSettings();
            }
            else
            {
                await DisplayAlert("Restore Failed", "Unable to restore user data. Please try again later.", "OK");
            }
        }
        catch (Exception ex)
        {
            await DisplayAlert("Restore Error", $"An error occurred during restoration: {ex.Message}", "OK");
        }
    }
}
