/*
 * Shell used before the profile is complete; its constructor loads the layout and registers only
 * the onboarding and city-selection routes.
 */
using HydroPal.Views;
using Microsoft.Maui.Controls;

namespace HydroPal
{
    public partial class OnboardingShell : Shell
    {
        public OnboardingShell()
        {
            InitializeComponent();
            
            // Register routes for onboarding shell
            Routing.RegisterRoute("OnboardingPage", typeof(OnboardingPage));
            Routing.RegisterRoute("CitySelectionPage", typeof(CitySelectionPage));
        }
    }
}
