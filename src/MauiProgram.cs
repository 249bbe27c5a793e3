/*
 * Builds the MAUI application host: it sets App as the root, turns on local notifications,
 * registers font aliases, and fills the dependency container so App's constructor and the pages
 * can receive their services. Services are shared singletons, while pages are transient.
 */
using HydroPal.Services;
using HydroPal.Views;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using Plugin.LocalNotification;

namespace HydroPal
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder
                .UseMauiApp<App>()
                .UseLocalNotification()
                .ConfigureFonts(fonts =>
                {
                    // The second argument is the alias that XAML uses to refer to each font file.
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                });

            // Register services
            builder.Services.AddSingleton<WeatherService>();
            // Singletons give one shared instance for the app's lifetime, so any state held by a
            // service is seen by every consumer that injects it.
            builder.Services.AddSingleton<LocationService>();
            builder.Services.AddSingleton<ThemeService>();
            builder.Services.AddSingleton<UserDataService>();
            builder.Services.AddSingleton<EnhancedUserService>();
            builder.Services.AddSingleton<EnhancedWaterIntakeService>();
            builder.Services.AddSingleton<UserService>();
            builder.Services.AddSingleton<WaterIntakeService>();
            builder.Services.AddSingleton<DataMigrationService>();
            builder.Services.AddSingleton<ReminderService>();
            builder.Services.AddSingleton<FrameRateService>();

            // Register pages for DI
            builder.Services.AddTransient<OnboardingPage>();
            // Transient pages are created fresh each time they are resolved, so no page keeps
            // state between visits.
            builder.Services.AddTransient<DashboardPage>();
            builder.Services.AddTransient<SettingsPage>();
            builder.Services.AddTransient<CitySelectionPage>();
            builder.Services.AddTransient<WeatherPage>();
            builder.Services.AddTransient<CelebrationPage>();
            builder.Services.AddTransient<WaterIntakeDetailPage>();

            return builder.Build();
        }
    }
}
