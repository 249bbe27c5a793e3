/*
 * Collects a birth date, height, weight, gender and optional daily water goal, hands them to the
 * user service and then opens city selection. The constructor seeds the pickers and binds the page
 * to itself so the markup can read Today. The save handler checks fields in order and stops at the
 * first bad one, reporting it through the shared error label.
 */
using HydroPal.Models;
using HydroPal.Services;

namespace HydroPal.Views
{
    public partial class OnboardingPage : ContentPage
    {
        private readonly UserService _userService;
        public DateTime Today { get; } = DateTime.Today;
        public OnboardingPage(UserService userService)
        {
            InitializeComponent();
            _userService = userService;

            // Set default date to 30 years ago
            BirthDatePicker.Date = DateTime.Today.AddYears(-30);

            // Set default gender
            GenderPicker.SelectedIndex = 0; // Male

            BindingContext = this;
        }

        private async void OnSaveProfileClicked(object sender, EventArgs e)
        {
            // Clears any earlier message so a successful retry leaves no stale error on screen.
            ErrorLabel.IsVisible = false;

            // Validate inputs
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

            // Any index other than 0 or 1, including -1 when nothing is selected, maps to Other.
            Gender gender = GenderPicker.SelectedIndex switch
            {
                0 => Gender.Male,
                1 => Gender.Female,
                _ => Gender.Other
            };

            // Daily water goal is optional, if empty we'll use the calculated value
            double waterGoal = 0;
            // Whitespace-only text is not empty, so it reaches TryParse, fails and shows the
            // error.
            if (!string.IsNullOrEmpty(DailyGoalEntry.Text))
            {
                if (!double.TryParse(DailyGoalEntry.Text, out waterGoal) || waterGoal <= 0)
                {
                    ShowError("If specified, daily water goal must be a positive number.");
                    return;
                }
            }

            // Update user profile
            _userService.UpdateUserProfile(BirthDatePicker.Date ?? DateTime.Today, height, weight, gender, waterGoal);

            // Navigate to city selection
            await Shell.Current.GoToAsync("CitySelectionPage");
        }

        private void ShowError(string message)
        {
            ErrorLabel.Text = message;
            ErrorLabel.IsVisible = true;
        }
    }
}
