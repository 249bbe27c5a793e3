/*
 * Shows today's water intake against the user's daily goal, along with a weather summary, and the
 * page binds to itself. Each time the page appears, users with an incomplete profile are sent to
 * onboarding. Otherwise LoadData pulls the goal, city and today's entries from the services.
 * UpdateWeatherData then fetches weather, lets the user service adjust the goal, and calls
 * LoadData again. The add buttons also finish with LoadData, which checks the goal and may push a
 * celebration modal once per page instance.
 */
using HydroPal.Models;
using HydroPal.Services;
using Microsoft.Maui.ApplicationModel;
using System.Collections.ObjectModel;

namespace HydroPal.Views
{
    public partial class DashboardPage : ContentPage
    {
        private readonly UserService _userService;
        private readonly WaterIntakeService _waterIntakeService;
        private readonly LocationService _locationService;
        private readonly WeatherService _weatherService;
        
        /// <summary>
        /// Set once when the page is constructed, so it keeps that day's date for as long as this
        /// page instance lives.
        /// </summary>
        public DateTime CurrentDate { get; } = DateTime.Today;
        public double DailyGoal { get; private set; }
        /// <summary>
        /// Guards against dividing by a zero goal and caps the value at 100; for example, 1500 ml
        /// against a 2000 ml goal gives 75, and 2500 ml gives 100.
        /// </summary>
        public double ProgressPercentage => DailyGoal > 0 ? 
            Math.Min(100, (TotalIntake / DailyGoal) * 100) : 0;
        /// <summary>
        /// The same ratio as a 0 to 1 fraction for a progress bar, so 1500 of 2000 gives 0.75.
        /// </summary>
        public double ProgressValue => DailyGoal > 0 ? 
            Math.Min(1.0, TotalIntake / DailyGoal) : 0;
        public double TotalIntake { get; private set; }
        public string WeatherInfo { get; private set; } = "Weather data not available";
        public string CityName { get; private set; } = string.Empty;
        /// <summary>
        /// Depends only on a city being known, not on a successful weather fetch, so it can be true
        /// while WeatherInfo still shows the fallback text.
        /// </summary>
        public bool HasWeatherData => !string.IsNullOrEmpty(CityName);
        public ObservableCollection<WaterIntake> WaterIntakes { get; } = new();
        
        /// <summary>
        /// Lives on the page instance and is cleared only when showing the celebration fails.
        /// </summary>
        private bool _celebrationShownToday = false;

        public DashboardPage(UserService userService, WaterIntakeService waterIntakeService, 
            LocationService locationService, WeatherService weatherService)
        {
            InitializeComponent();
            _userService = userService;
            _waterIntakeService = waterIntakeService;
            _locationService = locationService;
            _weatherService = weatherService;
            // XAML binds straight to this page's properties, so each setter change must be
            // announced with OnPropertyChanged.
            BindingContext = this;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Check if user profile is complete
            if (!_userService.IsUserProfileComplete())
            {
                // Navigate to onboarding page if profile is incomplete
                await Shell.Current.GoToAsync("OnboardingPage");
                // Returning here skips loading data and weather until the profile is complete.
                return;
            }
            
            // Loads stored values first so the page fills in before the weather request finishes.
            LoadData();
            await UpdateWeatherData();
        }
        
        /// <summary>
        /// Leaves all previously shown values untouched when there is no current user.
        /// </summary>
        private void LoadData()
        {
            // Load user data
            if (_userService.CurrentUser != null)
            {
                // Set daily goal
                DailyGoal = _userService.CurrentUser.DailyWaterGoal;
                
                // Load city
                CityName = _userService.CurrentUser.City;
                
                // Get today's water intake
                var dailySummary = _waterIntakeService.GetDailySummary(DateTime.Today, DailyGoal);
                TotalIntake = dailySummary.TotalAmount;
                
                // Update intake list
                WaterIntakes.Clear();
                // Newest entries are listed first.
                foreach (var intake in dailySummary.Intakes.OrderByDescending(i => i.Timestamp))
                {
                    WaterIntakes.Add(intake);
                }
                
                // Update UI
                OnPropertyChanged(nameof(DailyGoal));
                OnPropertyChanged(nameof(TotalIntake));
                // Computed properties derive from DailyGoal and TotalIntake, so they need their
                // own notifications to refresh.
                OnPropertyChanged(nameof(ProgressPercentage));
                OnPropertyChanged(nameof(ProgressValue));
                OnPropertyChanged(nameof(CityName));
                OnPropertyChanged(nameof(HasWeatherData));
                
                // Check if goal is completed
                CheckGoalCompletion(dailySummary);
            }
        }
        
        /// <summary>
        /// A saved city takes priority; only without one is the device location used, and a city
        /// resolved that way is stored for later calls. Any exception resets WeatherInfo to the
        /// fallback text.
        /// </summary>
        private async Task UpdateWeatherData()
        {
            try
            {
                if (_userService.CurrentUser == null)
                    return;
                
                WeatherData? weatherData = null;
                
                // Try to get weather based on saved city first
                if (!string.IsNullOrEmpty(_userService.CurrentUser.City))
                {
                    weatherData = await _weatherService.GetWeatherByCityAsync(_userService.CurrentUser.City);
                }
                else
                {
                    // Fallback to current location
                    var location = await _locationService.GetCurrentLocationAsync();
                    if (location != null)
                    {
                        weatherData = await _weatherService.GetWeatherByCoordinatesAsync(location.Latitude, location.Longitude);
                        
                        // Save city name if it was obtained
                        if (weatherData != null && !string.IsNullOrEmpty(weatherData.Location.Name))
                        {
                            // Saving the city means later appearances take the saved-city path
                            // instead of querying the location again.
                            _userService.UpdateUserCity(weatherData.Location.Name);
                            _locationService.SaveLastKnownCity(weatherData.Location.Name);
                            CityName = weatherData.Location.Name;
                            OnPropertyChanged(nameof(CityName));
                            OnPropertyChanged(nameof(HasWeatherData));
                        }
                    }
                }
                
                // If no weather was obtained, WeatherInfo keeps its previous text and the goal is
                // unchanged.
                if (weatherData != null)
                {
                    // Update water goal based on weather
                    await _userService.UpdateWaterGoalBasedOnWeatherAsync(weatherData);
                    
                    // Create weather info string
                    WeatherInfo = $"{weatherData.Current.WeatherDescriptions?.FirstOrDefault() ?? "Unknown"}, " +
                                 $"{weatherData.Current.Temperature}°C, " +
                                 $"{weatherData.Current.Humidity}% humidity";
                    
                    OnPropertyChanged(nameof(WeatherInfo));
                    // Reloads so a goal changed by the weather update shows up, and the goal check
                    // runs again against that goal.
                    LoadData();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error updating weather data: {ex.Message}");
                WeatherInfo = "Weather data not available";
                OnPropertyChanged(nameof(WeatherInfo));
            }
        }
        
        /// <summary>
        /// This method is async void, so LoadData does not wait for the celebration. The flag is
        /// set before the first await, so repeated LoadData calls during the delay cannot push a
        /// second modal.
        /// </summary>
        private async void CheckGoalCompletion(DailyWaterSummary dailySummary)
        {
            // Check if goal is completed and we haven't shown the celebration today
            if (dailySummary.CompletionPercentage >= 100 && !_celebrationShownToday)
            {
                _celebrationShownToday = true;
                await ShowCelebration();
            }
        }
        
        private async Task ShowCelebration()
        {
            try
            {
                // Force UI to update before navigating
                await Task.Delay(500);
                
                // Navigate to celebration page with proper method
                var celebrationPage = new CelebrationPage();
                // The push is marshalled to the main thread, whichever thread resumes after the
                // delay.
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    // Use Page-based navigation instead of Shell
                    try
                    {
                        await Navigation.PushModalAsync(celebrationPage, true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error showing celebration page: {ex.Message}");
                        // Clearing the flag lets a later LoadData try the celebration again.
                        _celebrationShownToday = false; // Reset flag if error
                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error in ShowCelebration: {ex.Message}");
                _celebrationShownToday = false;
            }
        }

        /// <summary>
        /// Cancel returns null, and input that is non-numeric, zero or negative is ignored.
        /// Skipping the note yields null, which is stored as an empty string.
        /// </summary>
        private async void OnAddWaterClicked(object sender, EventArgs e)
        {
            // Prompt for quick entry
            var amount = await DisplayPromptAsync("Add Water", "Enter amount in ml:", 
                "Add", "Cancel", "e.g. 250", keyboard: Keyboard.Numeric);
                
            if (!string.IsNullOrEmpty(amount) && double.TryParse(amount, out double amountValue) && amountValue > 0)
            {
                // Ask for optional note
                var note = await DisplayPromptAsync("Add Note", "Add a note (optional):", 
                    "Save", "Skip", null);
                
                _waterIntakeService.AddWaterIntake(amountValue, note ?? string.Empty);
                LoadData();
            }
        }
        
        private void OnQuickAddClicked(object sender, EventArgs e)
        {
            // Only string command parameters are handled, and they are parsed with the current
            // culture. Anything else is ignored.
            if (sender is Button button && button.CommandParameter is string amountStr)
            {
                if (double.TryParse(amountStr, out double amount))
                {
                    _waterIntakeService.AddWaterIntake(amount, "");
                    LoadData();
                }
            }
        }

        private async void OnUpdateCityClicked(object sender, EventArgs e)
        {
            // Coming back from the selection page fires OnAppearing, which reloads data and
            // weather for the chosen city.
            await Shell.Current.GoToAsync("CitySelectionPage");
        }
        
        private async void OnWaterIntakeDetailClicked(object sender, EventArgs e)
        {
            if (sender is Button button && button.CommandParameter is Guid intakeId)
            {
                // The intake's Guid is passed as the IntakeId query parameter of the detail route.
                await Shell.Current.GoToAsync($"{nameof(WaterIntakeDetailPage)}?IntakeId={intakeId}");
            }
        }
    }
}
