/*
 * Shows current weather on a page and passes it on to update the user's water goal. Each
 * appearance or Refresh tap runs RefreshWeatherData. It uses the user's saved city if one is set.
 * Otherwise it uses device coordinates and writes the resolved city name back through the user and
 * location services. Good data fills the labels before the goal update. A missing user, missing
 * data or any exception goes to ShowError, and the loading indicator is always hidden at the end.
 */
using HydroPal.Models;
using HydroPal.Services;

namespace HydroPal.Views
{
    public partial class WeatherPage : ContentPage
    {
        private readonly UserService _userService;
        private readonly LocationService _locationService;
        private readonly WeatherService _weatherService;

        public WeatherPage(UserService userService, LocationService locationService, WeatherService weatherService)
        {
            InitializeComponent();

            _userService = userService;
            _locationService = locationService;
            _weatherService = weatherService;
        }

        /// <summary>
        /// Runs every time the page is shown, not just on first load, so the data is fetched again
        /// each time.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Refresh weather data automatically when page appears
            await RefreshWeatherData();
        }

        private async Task RefreshWeatherData()
        {
            try
            {
                // Show loading indicator
                LoadingIndicator.IsVisible = true;
                // Hides any earlier error so that a successful retry does not leave a stale
                // message on screen.
                ErrorPanel.IsVisible = false;

                // Check if user is logged in properly
                var user = _userService.CurrentUser;
                if (user == null)
                {
                    ShowError("User profile is incomplete");
                    return;
                }

                // Get weather data - either from city or location
                WeatherData weatherData = null;

                // Use the saved city if there is one
                if (!string.IsNullOrEmpty(user.City))
                {
                    weatherData = await _weatherService.GetWeatherByCityAsync(user.City);
                }
                // Otherwise use the current location
                else
                {
                    var location = await _locationService.GetCurrentLocationAsync();
                    if (location != null)
                    {
                        weatherData = await _weatherService.GetWeatherByCoordinatesAsync(
                            location.Latitude, location.Longitude);

                        // Only saves a non-empty name, so a nameless result does not overwrite a
                        // stored city.
                        if (weatherData != null && !string.IsNullOrEmpty(weatherData.Location.Name))
                        {
                            _userService.UpdateUserCity(weatherData.Location.Name);
                            _locationService.SaveLastKnownCity(weatherData.Location.Name);
                        }
                    }
                }

                // Update UI with weather data
                if (weatherData != null)
                {
                    CityLabel.Text = weatherData.Location.Name;
                    TemperatureLabel.Text = $"{weatherData.Current.Temperature}°C";
                    // A null or empty description list both fall back to "Unknown".
                    WeatherDescriptionLabel.Text = weatherData.Current.WeatherDescriptions?.FirstOrDefault() ?? "Unknown";
                    HumidityLabel.Text = $"{weatherData.Current.Humidity}%";
                    // Uses the device's local time when the labels were filled, not a time
                    // reported by the weather service.
                    LastUpdatedLabel.Text = $"Last updated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

                    // Update water goal based on weather temperature
                    await _userService.UpdateWaterGoalBasedOnWeatherAsync(weatherData);
                }
                else
                {
                    ShowError("Unable to get weather data");
                }
            }
            catch (Exception ex)
            {
                ShowError($"Error: {ex.Message}");
                // The user sees only the message, while the console gets the full exception with
                // its stack trace.
                Console.WriteLine($"Error refreshing weather data: {ex}");
            }
            finally
            {
                // Also runs after the early return for a missing user, so the indicator can never
                // stay visible.
                LoadingIndicator.IsVisible = false;
            }
        }

        private void ShowError(string message)
        {
            ErrorPanel.IsVisible = true;
            ErrorMessageLabel.Text = message;
            LoadingIndicator.IsVisible = false;
        }

        private async void OnRefreshClicked(object sender, EventArgs e)
        {
            await RefreshWeatherData();
        }

        private async void OnChangeCityClicked(object sender, EventArgs e)
        {
            // No refresh is called here, because OnAppearing fetches again when this page is shown
            // again.
            await Shell.Current.GoToAsync("/CitySelectionPage");
        }
    }
}
