/*
 * Android launcher activity hosting the MAUI app; its attribute sets the splash theme, single-top
 * launch, and the configuration changes handled without recreating the activity.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Content;
using Microsoft.Maui;
using HydroPal.Services;

namespace HydroPal
{
    [Activity(Theme = "@style/Maui.SplashTheme", MainLauncher = true, LaunchMode = LaunchMode.SingleTop, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
    public class MainActivity : MauiAppCompatActivity
    {
    }
}
