/*
 * Keeps the app's light/dark choice, its follow-the-system flag and a 0 to 100 text contrast level
 * in step with Preferences, its own properties and the running MAUI Application. Initialize loads
 * the stored values once and subscribes to system theme changes. The theme setters and the
 * system-change handler update the properties and pass them to SetPreference; when an Application
 * exists they also set Application.UserAppTheme and force a layout pass over every window.
 * ApplyTextContrast turns the contrast level into colours in the application resources, and which
 * keys it writes depends on IsDarkMode, so it must run after the dark-mode value is settled.
 */
using Microsoft.Maui.Storage;
using Colors = Microsoft.Maui.Graphics.Colors;
using System.Runtime.Versioning;

namespace HydroPal.Services;

public partial class ThemeService
{
    private const string DARK_MODE_KEY = "DarkMode";
    private const string TEXT_CONTRAST_KEY = "TextContrast";
    private const string AUTO_THEME_KEY = "AutoTheme";

    public bool IsDarkMode { get; private set; }
    public double TextContrast { get; private set; } = 50; // 0-100 range
    public bool IsAutoThemeEnabled { get; private set; } = true;

    /// <summary>
    /// Set once Initialize finishes, so a second call neither reloads the settings nor attaches the
    /// handler twice.
    /// </summary>
    private bool _isInitialized;

    public ThemeService()
    {
        _isInitialized = false;
    }

    /// <summary>
    /// Reads a preference by branching on T, because Preferences.Get has a separate overload for
    /// each type. A T other than bool, double, int or string returns defaultValue without touching
    /// storage. A stored null string comes back as an empty string. Only
    /// PlatformNotSupportedException falls back to defaultValue; any other exception reaches the
    /// caller.
    /// </summary>
    private T GetPreference<T>(string key, T defaultValue)
    {
        try
        {
            if (typeof(T) == typeof(bool))
            {
                bool boolDefault = defaultValue is bool b ? b : false;
                bool boolValue = Preferences.Get(key, boolDefault);
                return (T)(object)boolValue;
            }
            else if (typeof(T) == typeof(double))
            {
                double doubleDefault = defaultValue is double d ? d : 0;
                double doubleValue = Preferences.Get(key, doubleDefault);
                return (T)(object)doubleValue;
            }
            else if (typeof(T) == typeof(int))
            {
                int intDefault = defaultValue is int i ? i : 0;
                int intValue = Preferences.Get(key, intDefault);
                return (T)(object)intValue;
            }
            else if (typeof(T) == typeof(string))
            {
                string stringDefault = defaultValue is string s ? s : null;
                string stringValue = Preferences.Get(key, stringDefault);
                return (T)(object)(stringValue ?? string.Empty);
            }
            return defaultValue;
        }
        catch (PlatformNotSupportedException)
        {
            return defaultValue;
        }
    }

    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("maccatalyst")]
    [SupportedOSPlatform("windows")]
    public void Initialize()
    {
        if (_isInitialized)
            return;

        LoadThemeSettings();

        // 添加系统主题变化监听
        if (Application.Current != null)
        {
            Application.Current.RequestedThemeChanged += OnSystemThemeChanged;
        }

        _isInitialized = true;
    }

    // 系统主题变化处理器
    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("maccatalyst")]
    [SupportedOSPlatform("windows")]
    private void OnSystemThemeChanged(object sender, AppThemeChangedEventArgs e)
    {
        // 如果当前是自动主题模式且处于运行状态，更新主题
        if (IsAutoThemeEnabled && Application.Current != null)
        {
            // SetDarkMode clears IsAutoThemeEnabled, so once the user picks a theme by hand this
            // handler changes nothing until SetAutoTheme(true) is called.
            bool systemIsDark = e.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;

            // 只有当前主题与系统主题不同时才更新
            if (IsDarkMode != systemIsDark)
            {
                IsDarkMode = systemIsDark;
                SetPreference<bool>(DARK_MODE_KEY, IsDarkMode);

                // 强制应用主题
                Application.Current.UserAppTheme = Microsoft.Maui.ApplicationModel.AppTheme.Unspecified;
                // Unspecified lets MAUI follow the system theme again, and the layout pass makes
                // the open pages pick it up.
                ForceLayoutRefresh();
            }
        }
    }

    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("maccatalyst")]
    [SupportedOSPlatform("windows")]
    public void LoadThemeSettings()
    {
        // 加载主题设置
        IsDarkMode = GetPreference<bool>(DARK_MODE_KEY, false);
        TextContrast = GetPreference<double>(TEXT_CONTRAST_KEY, 50);
        IsAutoThemeEnabled = GetPreference<bool>(AUTO_THEME_KEY, true);

        // 应用主题
        if (Application.Current != null)
        {
            if (IsAutoThemeEnabled)
            {
                Application.Current.UserAppTheme = Microsoft.Maui.ApplicationModel.AppTheme.Unspecified;
                // In auto mode the stored dark flag is replaced by the system's current theme and
                // written back, so IsDarkMode matches the theme in effect before ApplyTextContrast
                // reads it.
                IsDarkMode = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
                SetPreference<bool>(DARK_MODE_KEY, IsDarkMode);
            }
            else
            {
                Application.Current.UserAppTheme = IsDarkMode ? Microsoft.Maui.ApplicationModel.AppTheme.Dark : Microsoft.Maui.ApplicationModel.AppTheme.Light;
            }
            ForceLayoutRefresh();
        }

        // 应用文字对比度调整
        ApplyTextContrast(TextContrast);
    }

    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("maccatalyst")]
    [SupportedOSPlatform("windows")]
    public void SetAutoTheme(bool isAutoEnabled)
    {
        // The flag is saved before Application.Current is checked, so the choice is kept even when
        // no application is running to apply it.
        IsAutoThemeEnabled = isAutoEnabled;
        SetPreference<bool>(AUTO_THEME_KEY, isAutoEnabled);

        if (Application.Current != null)
        {
            if (isAutoEnabled)
            {
                // 使用系统主题
                Application.Current.UserAppTheme = Microsoft.Maui.ApplicationModel.AppTheme.Unspecified;
                // Turning auto on overwrites the saved dark flag with the system's current theme.
                // Turning it off keeps whatever IsDarkMode held, which after auto mode is the last
                // system theme seen.
                IsDarkMode = Application.Current.RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark;
                SetPreference<bool>(DARK_MODE_KEY, IsDarkMode);
            }
            else
            {
                // 恢复用户手动设置的主题
                Application.Current.UserAppTheme = IsDarkMode ? Microsoft.Maui.ApplicationModel.AppTheme.Dark : Microsoft.Maui.ApplicationModel.AppTheme.Light;
            }
            ForceLayoutRefresh();
        }
    }

    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("maccatalyst")]
    [SupportedOSPlatform("windows")]
    public void SetDarkMode(bool isDarkMode)
    {
        // 禁用自动主题
        IsAutoThemeEnabled = false;
        // Choosing a theme by hand ends follow-the-system mode, and both keys are saved before the
        // UI is touched.
        SetPreference<bool>(AUTO_THEME_KEY, false);

        IsDarkMode = isDarkMode;
        SetPreference<bool>(DARK_MODE_KEY, isDarkMode);

        if (Application.Current != null)
        {
            Application.Current.UserAppTheme = isDarkMode ? Microsoft.Maui.ApplicationModel.AppTheme.Dark : Microsoft.Maui.ApplicationModel.AppTheme.Light;
            ForceLayoutRefresh();
        }
    }

    
    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("maccatalyst")]
    [SupportedOSPlatform("windows")]
    public void SetTextContrast(double contrast)
    {
        // Out-of-range input is clamped rather than rejected: 150 becomes 100 and -5 becomes 0.
        TextContrast = Math.Clamp(contrast, 0, 100);
        SetPreference<double>(TEXT_CONTRAST_KEY, TextContrast);
        ApplyTextContrast(TextContrast);

    }

    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("maccatalyst")]
    [SupportedOSPlatform("windows")]
    private void ApplyTextContrast(double contrast)
    {
        // With no application or resource dictionary it does nothing, and the layout pass below is
        // skipped as well.
        if (Application.Current?.Resources == null)
            return;

        // factor runs from 0 to 1. The text alpha is 0.7 + 0.3 × factor, so contrast 0 gives 0.7,
        // 50 gives 0.85 and 100 gives 1.0. Math.Min keeps the alpha at no more than 1 even for a
        // stored value above 100, because the value LoadThemeSettings reads back is not clamped.
        double factor = contrast / 100.0;

        // Dark mode writes HighContrastWhite and HighContrastAccent, and light mode writes only
        // Black. The keys for the other mode keep whatever value they last had.
        if (IsDarkMode)
        {
            Color whiteColor = Color.FromRgba(255, 255, 255, Math.Min(1.0, 0.7 + (factor * 0.3)));
            // The accent moves from (0, 200, 255) at contrast 0 to (200, 255, 255) at 100. At 50
            // it is (100, 227, 255), because the int cast truncates the green value of 227.5.
            Color accentColor = Color.FromRgb(
                (int)Math.Min(255, 0 + (factor * 200)),
                (int)Math.Min(255, 200 + (factor * 55)),
                255
            );

            Application.Current.Resources["HighContrastWhite"] = whiteColor;
            Application.Current.Resources["HighContrastAccent"] = accentColor;
        }
        else
        {
            Color blackColor = Color.FromRgba(0, 0, 0, Math.Min(1.0, 0.7 + (factor * 0.3)));
            Application.Current.Resources["Black"] = blackColor;
        }

        ForceLayoutRefresh();
    }

    [SupportedOSPlatform("android")]
    [SupportedOSPlatform("ios")]
    [SupportedOSPlatform("maccatalyst")]
    [SupportedOSPlatform("windows")]
    private void ForceLayoutRefresh()
    {
        if (Application.Current != null)
        {
            foreach (var window in Application.Current.Windows)
            {
                // A Shell is laid out together with its current page, and any other root page is
                // laid out alone. A window whose Page is null is skipped.
                if (window.Page is Shell shell)
                {
                    shell.ForceLayout();
                    if (shell.CurrentPage != null)
                    {
                        shell.CurrentPage.ForceLayout();
                    }
                }
                else if (window.Page != null)
                {
                    window.Page.ForceLayout();
                }
            }
        }
    }
}
