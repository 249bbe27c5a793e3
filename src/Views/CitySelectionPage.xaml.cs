using HydroPal.Models;
using HydroPal.Services;
using Microsoft.Maui.Networking;

namespace HydroPal.Views;

public partial class CitySelectionPage : ContentPage
{
    private readonly UserService _userService;
    private readonly LocationService _locationService;
    private readonly WeatherService _weatherService;
    private CancellationTokenSource _cancellationTokenSource;

    public CitySelectionPage(UserService userService, LocationService locationService, WeatherService weatherService)
    {
        InitializeComponent();
        _userService = userService;
        _locationService = locationService;
        _weatherService = weatherService;
    }

    /// <summary>
    /// async void is the lifecycle override's signature, so exceptions escaping outside the try
    /// block below are not observed by any caller; the prompt runs again every time the page
    /// reappears, including after returning from system settings.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        
        // Reset display state
        LoadingIndicator.IsVisible = false;
        LocationLoadingPanel.IsVisible = false;
        MainPanel.IsVisible = true;

        // Check for last known city
        string lastKnownCity = _locationService.GetLastKnownCity();
        if (!string.IsNullOrEmpty(lastKnownCity))
        {
            CityEntry.Text = lastKnownCity;
        }

        // Ask user whether to try location service
        bool tryLocation = await DisplayAlert(
            "Location Services", 
            "Would you like to use your current location to automatically detect your city?", 
            "Yes", 
            "No");

        if (!tryLocation)
            return;

        // User chose to try location service, show location loading indicator
        LocationLoadingPanel.IsVisible = true;
        MainPanel.IsVisible = false;

        // Set timeout
        _cancellationTokenSource = new CancellationTokenSource();
        
        try
        {
            // Set longer timeout (10 seconds)
            _cancellationTokenSource.CancelAfter(10000);
            
            Console.WriteLine("Attempting to get location...");
            
            // Get current location
            var location = await _locationService.GetCurrentLocationAsync()
                .WaitAsync(_cancellationTokenSource.Token);
            
            if (location != null)
            {
                Console.WriteLine($"Location obtained: {location.Latitude}, {location.Longitude}");
                
                // Got location, get weather data and city name
                try
                {
                    Console.WriteLine("Fetching weather data from coordinates...");
                    // The weather lookup is not covered by the ten-second token, so a slow
                    // response keeps the loading panel up past the location timeout.
                    var weatherData = await _weatherService.GetWeatherByCoordinatesAsync(
                        location.Latitude, location.Longitude);
                    
                    if (weatherData != null)
                    {
                        Console.WriteLine($"Weather data received: {weatherData.Location?.Name ?? "Unknown"}");
                        
                        // The city shown and saved is the name the weather service returns for the
                        // coordinates, not one derived from the device.
                        if (!string.IsNullOrEmpty(weatherData.Location?.Name))
                        {
                            // Auto-fill city name
                            string cityName = weatherData.Location.Name;
                            CityEntry.Text = cityName;
                            
                            // Save city name
                            _userService.UpdateUserCity(cityName);
                            _locationService.SaveLastKnownCity(cityName);
                            
                            // Update water goal based on weather
                            await _userService.UpdateWaterGoalBasedOnWeatherAsync(weatherData);
                            
                            // Complete onboarding and clear navigation history
                            if (Application.Current is App app)
                            {
                                // Onboarding completes only when the city name was resolved; every
                                // failure path falls through to the finally block, which shows the
                                // manual entry form again.
                                await app.CompleteOnboarding();
                            }
                        }
                        else
                        {
                            Console.WriteLine("Weather data received but city name is empty");
                            await DisplayAlert(
                                "Location Error",
                                "We couldn't determine your city from your location. Please enter it manually.",
                                "OK");
                        }
                    }
                    else
                    {
                        Console.WriteLine("Weather data is null");
                        await DisplayAlert(
                            "Weather Data Error",
                            "We couldn't retrieve weather data for your location. Please enter your city manually.",
                            "OK");
                    }
                }
                catch (Exception weatherEx)
                {
                    Console.WriteLine($"Error getting weather data: {weatherEx.GetType().Name} - {weatherEx.Message}");
                    await DisplayAlert(
                        "Weather Data Error",
                        $"Error getting weather data: {weatherEx.Message}. Please enter your city manually.",
                        "OK");
                }
            }
            else
            {
                // A null location is treated as services being off or permission missing, the two
                // likely causes, so the user is offered the settings screen rather than a plain
                // error.
                Console.WriteLine("Location is null");
                // Location is null, might be location service is disabled or permission not granted
                
                // Show more useful information and guide
                bool openSettings = await DisplayAlert(
                    "Location Services Not Enabled",
                    "Unable to get your location. Please ensure location services are enabled on your device and the app has location permission.\n\nGo to device settings > Location > Enable location services, and ensure HydroPal has location permission.",
                    "Open Settings",
                    "Cancel");
                
                if (openSettings)
                {
                    // Try to open the system location settings
                    try
                    {
                        // Android-specific: this only opens the location source toggle; the app
                        // permission itself has to be granted elsewhere.
#if ANDROID
                        var intent = new Android.Content.Intent(Android.Provider.Settings.ActionLocationSourceSettings);
                        // Starting an activity from the application context, rather than an
                        // activity, needs the new-task flag.
                        intent.AddFlags(Android.Content.ActivityFlags.NewTask);
                        Android.App.Application.Context.StartActivity(intent);
#else
                        throw new PlatformNotSupportedException("Location settings open only on Android");
#endif
                    }
                    catch (Exception settingsEx)
                    {
                        Console.WriteLine($"Unable to open location settings: {settingsEx.Message}");
                        await DisplayAlert(
                            "Notice",
                            "Please manually open device settings, then enable location services and grant HydroPal location permission.",
                            "OK");
                    }
                }
            }
        }
        catch (TaskCanceledException)
        {
            Console.WriteLine("Location detection timed out");
            await DisplayAlert("Timeout", "Location detection timed out. Please enter your city manually.", "OK");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error detecting location: {ex.GetType().Name} - {ex.Message}");
            if (ex.InnerException != null)
            {
                Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
            }
            
            await DisplayAlert("Error", $"Error detecting location: {ex.Message}. Please enter your city manually.", "OK");
        }
        finally
        {
            // Restore display
            LoadingIndicator.IsVisible = false;
            // Runs on every exit path, including the early settings branch, so the form is never
            // left hidden.
            LocationLoadingPanel.IsVisible = false;
            MainPanel.IsVisible = true;
            
            // Disposed and nulled here because each appearance creates a fresh source.
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;
        }
    }

    private async void OnSaveCityClicked(object sender, EventArgs e)
    {
        // Hide any previous errors
        ErrorLabel.IsVisible = false;
        
        // Trimmed so input made only of spaces counts as empty.
        string cityName = CityEntry.Text?.Trim();
        
        if (string.IsNullOrEmpty(cityName))
        {
            ShowError("请输入城市名称");
            return;
        }
        
        try
        {
            // Show loading indicator and disable button
            LoadingIndicator.IsVisible = true;
            // Disabled while the request runs so repeated taps cannot start overlapping lookups.
            SaveButton.IsEnabled = false;
            
            // Create a cancellation token with a timeout
            using var cts = new CancellationTokenSource();
            // Like the location timeout, this only abandons the wait; the city request itself is
            // not cancelled.
            cts.CancelAfter(TimeSpan.FromSeconds(15)); // 15 seconds timeout
            
            WeatherData weatherData = null;
            
            try
            {
                // Get weather data for the city
                weatherData = await _weatherService.GetWeatherByCityAsync(cityName)
                    .WaitAsync(cts.Token);
            }
            catch (TaskCanceledException)
            {
                // Handle timeout specially
                ShowError("请求超时，请检查网络连接后重试");
                // Each early return must restore the indicator and button itself, since the outer
                // catch does not run for handled errors.
                LoadingIndicator.IsVisible = false;
                SaveButton.IsEnabled = true;
                return;
            }
            catch (Exception weatherEx)
            {
                // Other errors in weather request
                ShowError($"错误: {weatherEx.Message}");
                LoadingIndicator.IsVisible = false;
                SaveButton.IsEnabled = true;
                return;
            }
            
            // Hide loading indicator and enable button
            LoadingIndicator.IsVisible = false;
            SaveButton.IsEnabled = true;
            
            // A response without a resolved location name is treated as an unknown city, not as a
            // network failure.
            if (weatherData != null && weatherData.Location != null && !string.IsNullOrEmpty(weatherData.Location.Name))
            {
                // Save the current city
                _userService.UpdateUserCity(weatherData.Location.Name);
                
                // Set as last known city
                _locationService.SaveLastKnownCity(weatherData.Location.Name);
                
                // Update water goal based on weather
                await _userService.UpdateWaterGoalBasedOnWeatherAsync(weatherData);
                
                // Complete onboarding and clear navigation history
                if (Application.Current is App app)
                {
                    await app.CompleteOnboarding();
                }
            }
            else
            {
                // Show error message
                ShowError("未找到城市。请检查拼写并重试，或者尝试使用不同的城市名称。");
            }
        }
        catch (Exception ex)
        {
            // Hide loading indicator
            LoadingIndicator.IsVisible = false;
            // Reached only by failures after the weather call, such as saving the city, updating
            // the goal or completing onboarding.
            SaveButton.IsEnabled = true;
            
            // Log detailed error
            Console.WriteLine($"严重错误 - 城市搜索失败: {ex.GetType().Name}");
            Console.WriteLine($"错误消息: {ex.Message}");
            Console.WriteLine($"堆栈跟踪: {ex.StackTrace}");
            
            if (ex.InnerException != null)
            {
                Console.WriteLine($"内部异常: {ex.InnerException.Message}");
                Console.WriteLine($"内部异常堆栈跟踪: {ex.InnerException.StackTrace}");
            }
            
            ShowError($"错误: {ex.Message}");
        }
    }

    /// <summary>
    /// No city is stored on this path, so the water goal stays at whatever the user already had.
    /// </summary>
    private async void OnSkipClicked(object sender, EventArgs e)
    {
        // Complete onboarding with default water goal and clear navigation history
        if (Application.Current is App app)
        {
            await app.CompleteOnboarding();
        }
    }
    
    private void ShowError(string message)
    {
        ErrorLabel.Text = message;
        ErrorLabel.IsVisible = true;
    }
}
