using Microsoft.Maui.Storage;

namespace HydroPal.Services;

public partial class ThemeService
{
    /// <summary>
    /// Writes a typed preference, the counterpart of GetPreference for bool, double, int and string;
    /// any other type is not stored.
    /// </summary>
    private void SetPreference<T>(string key, T value)
    {
        try
        {
            switch (value)
            {
                case bool b:
                    Preferences.Set(key, b);
                    break;
                case double d:
                    Preferences.Set(key, d);
                    break;
                case int i:
                    Preferences.Set(key, i);
                    break;
                case string s:
                    Preferences.Set(key, s);
                    break;
            }
        }
        catch (PlatformNotSupportedException)
        {
        }
    }
}
