/*
 * Main navigation shell used once the user profile is complete; its constructor loads the XAML
 * layout, then registers each page type under a string route so navigation can target pages by
 * name.
 */
using HydroPal.Views;
using Microsoft.Maui.Controls;

namespace HydroPal
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
            
            // Register routes for navigation
            Routing.RegisterRoute("OnboardingPage", typeof(OnboardingPage));
            Routing.RegisterRoute("DashboardPage", typeof(DashboardPage));
            Routing.RegisterRoute("SettingsPage", typeof(SettingsPage));
            Routing.RegisterRoute("CitySelectionPage", typeof(CitySelectionPage));
            Routing.RegisterRoute("WeatherPage", typeof(WeatherPage));
            Routing.RegisterRoute("CelebrationPage", typeof(CelebrationPage));
            Routing.RegisterRoute("WaterIntakeDetailPage", typeof(WaterIntakeDetailPage));
        }
    }
}
