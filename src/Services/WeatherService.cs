/*
 * Fetches current weather by coordinates or by city and turns it into a water goal adjustment.
 * Each public fetch builds a query URL on a base address from the WEATHER_API_URL environment
 * variable or a built-in default, waits up to 10 seconds, and parses the JSON into WeatherData. An
 * error reply with code 105 and type https_access_restricted is retried once through a private
 * fallback on a fixed endpoint. Successful paths pass the data through
 * EnsureWeatherDataPropertiesInitialized, and every failure is logged and returned as null.
 * AdjustWaterIntakeBasedOnWeather then scales a base goal by temperature and humidity.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using HydroPal.Models;

namespace HydroPal.Services
{
    /// <summary>
    /// Keeps no state besides the HttpClient, so one instance can be reused for repeated lookups.
    /// </summary>
    public class WeatherService
    {
        /// <summary>
        /// Sent as access_key on every request; the URL log lines replace its text with *** before
        /// printing.
        /// </summary>
        private const string API_KEY = "YOUR_API_KEY";
        // WEATHER_API_URL, when set, points the service at another server (such as a local stand-in).
        private static string API_BASE_URL => Environment.GetEnvironmentVariable("WEATHER_API_URL") ?? "https://weather-proxy.example/current";
        
        /// <summary>
        /// Created once per service and shared by all four fetch methods; reusing one client lets
        /// requests share its connection pool.
        /// </summary>
        private readonly HttpClient _httpClient;
        
        public WeatherService()
        {
            _httpClient = new HttpClient();
        }
        
        /// <summary>
        /// Returns null for a timeout, a failed status, an empty body, malformed JSON, a JSON null
        /// or an error reply; only error code 105 with type https_access_restricted is passed to
        /// the coordinates fallback instead. An error reply whose info text is empty is not treated
        /// as an error and comes back as data.
        /// </summary>
        public async Task<WeatherData?> GetWeatherByCoordinatesAsync(double latitude, double longitude)
        {
            try
            {
                // Construct the API URL with the Weatherstack API format
                string url = $"{API_BASE_URL}?access_key={API_KEY}&query={latitude},{longitude}";
                
                // Logs the target with the key masked so the request can be traced from the
                // console.
                Console.WriteLine($"Making API request to: {url.Replace(API_KEY, "***")}");
                
                // Add timeout to prevent hanging requests
                using var cts = new System.Threading.CancellationTokenSource();
                // When the timer fires, GetAsync is cancelled and throws TaskCanceledException,
                // caught below. GetAsync buffers the whole body by default, so the 10 seconds
                // cover the download too and the later read comes from memory.
                cts.CancelAfter(TimeSpan.FromSeconds(10)); // 10 second timeout
                
                // Make the request
                using var response = await _httpClient.GetAsync(url, cts.Token);
                // The status is logged before the success check, so failed replies show their code
                // here and again below.
                Console.WriteLine($"API response status code: {response.StatusCode}");
                
                // Process successful responses
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(content))
                    {
                        // Only the first 500 characters are logged, so a 1200-character reply
                        // prints 500 characters followed by an ellipsis.
                        var shortContent = content.Length > 500 ? content.Substring(0, 500) + "..." : content;
                        Console.WriteLine($"API response (truncated): {shortContent}");
                    }
                    
                    // Checked after logging; an empty body has nothing to parse and ends the
                    // lookup.
                    if (string.IsNullOrEmpty(content))
                    {
                        Console.WriteLine("Empty response content");
                        return null;
                    }
                    
                    try
                    {
                        // Parse the JSON response
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        // Case-insensitive matching lets fields whose casing differs from the
                        // JsonPropertyName spellings still bind. Deserialize returns null only for
                        // a literal JSON null; malformed JSON throws JsonException, handled below.
                        var weatherData = JsonSerializer.Deserialize<WeatherData>(content, options);
                        
                        if (weatherData == null)
                        {
                            Console.WriteLine("Failed to deserialize weather data (null result)");
                            return null;
                        }
                        
                        // Check if HTTPS is restricted and try the fallback
                        if (weatherData.HasError && 
                            weatherData.Error?.Code == 105 && 
                            weatherData.Error?.Type == "https_access_restricted")
                        {
                            Console.WriteLine("HTTPS access is restricted on the free plan. Trying the fallback endpoint.");
                            // The fallback's result, null or data, is returned as is; there is no
                            // further retry.
                            return await GetWeatherByCoordinatesFallbackAsync(latitude, longitude);
                        }
                        
                        // Any other error reply with a non-empty info text ends the lookup.
                        if (weatherData.HasError)
                        {
                            Console.WriteLine($"API error: {weatherData.Error?.Info}");
                            return null;
                        }
                        
                        // Ensure all required properties are initialized
                        EnsureWeatherDataPropertiesInitialized(weatherData);
                        
                        return weatherData;
                    }
                    catch (JsonException ex)
                    {
                        // Parsing failures end here with the exception message logged; the body
                        // itself was already logged above, cut to 500 characters.
                        Console.WriteLine($"JSON parsing error: {ex.Message}");
                        return null;
                    }
                }
                else
                {
                    // Non-2xx statuses are not read at all; their body is ignored.
                    Console.WriteLine($"API request failed with status code: {response.StatusCode}");
                    return null;
                }
            }
            catch (TaskCanceledException)
            {
                // Raised by the 10-second token; HttpClient's own default timeout also surfaces as
                // TaskCanceledException, so both end here.
                Console.WriteLine($"API request timed out");
                return null;
            }
            catch (Exception ex)
            {
                // Catches everything else, such as HttpRequestException for DNS or connection
                // failures, so callers only ever see null or data.
                Console.WriteLine($"Error in GetWeatherByCoordinatesAsync: {ex.Message}");
                return null;
            }
        }
        
        // Fallback method, asked at the API's own endpoint; the key is never sent over plain HTTP
        private async Task<WeatherData?> GetWeatherByCoordinatesFallbackAsync(double latitude, double longitude)
        {
            // Reached only from GetWeatherByCoordinatesAsync after a code 105 reply; it repeats
            // the parse steps but does not check for code 105 again, so it cannot loop.
            try
            {
                // Use the API's own HTTPS endpoint as fallback
                string url = $"https://api.weatherstack.com/current?access_key={API_KEY}&query={latitude},{longitude}";
                
                Console.WriteLine($"Trying fallback: {url.Replace(API_KEY, "***")}");
                
                // Make the request without a timeout
                using var response = await _httpClient.GetAsync(url);
                
                Console.WriteLine($"Fallback API response status code: {response.StatusCode}");
                
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    
                    if (!string.IsNullOrEmpty(content))
                    {
                        var shortContent = content.Length > 500 ? content.Substring(0, 500) + "..." : content;
                        Console.WriteLine($"Fallback API response (truncated): {shortContent}");
                    }
                    
                    if (string.IsNullOrEmpty(content))
                    {
                        Console.WriteLine("Empty response content from fallback request");
                        return null;
                    }
                    
                    try
                    {
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var weatherData = JsonSerializer.Deserialize<WeatherData>(content, options);
                        
                        if (weatherData == null)
                        {
                            Console.WriteLine("Failed to deserialize weather data (null result)");
                            return null;
                        }
                        
                        if (weatherData.HasError)
                        {
                            // Logs code, type and info together, which tells a repeat of the
                            // restriction apart from other errors.
                            Console.WriteLine($"API error from fallback request: Code={weatherData.Error?.Code}, Type={weatherData.Error?.Type}, Info={weatherData.Error?.Info}");
                            return null;
                        }
                        
                        // Ensure all required properties are initialized
                        EnsureWeatherDataPropertiesInitialized(weatherData);
                        
                        // Log successful data retrieval
                        Console.WriteLine($"Successfully retrieved weather data via fallback for {weatherData.Location?.Name ?? "Unknown location"}");
                        // Location and Current were just filled by
                        // EnsureWeatherDataPropertiesInitialized, so the ?. guards here never meet
                        // null.
                        Console.WriteLine($"Temperature: {weatherData.Current?.Temperature}°C, Humidity: {weatherData.Current?.Humidity}%");
                        
                        return weatherData;
                    }
                    catch (JsonException ex)
                    {
                        Console.WriteLine($"JSON parsing error from fallback request: {ex.Message}");
                        // Unlike the main path, the full body is logged here without truncation.
                        Console.WriteLine($"JSON content that failed to parse: {content}");
                        return null;
                    }
                }
                else
                {
                    Console.WriteLine($"Fallback API request failed with status code: {response.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                // HttpRequestException typically wraps the socket error as its inner exception, so
                // both messages are printed.
                Console.WriteLine($"Error fetching weather data from fallback: {ex.GetType().Name} - {ex.Message}");
                if (ex.InnerException != null)
                {
                    Console.WriteLine($"Inner exception: {ex.InnerException.Message}");
                }
                return null;
            }
        }
        
        // Fetch weather by city name
        public async Task<WeatherData?> GetWeatherByCityAsync(string city)
        {
            try
            {
                // Construct the API URL with the Weatherstack API format for city search
                string url = $"{API_BASE_URL}?access_key={API_KEY}&query={Uri.EscapeDataString(city)}";
                
                // The URL, with the city passed through Uri.EscapeDataString, is logged with the
                // key masked; a space in the city name appears as %20.
                Console.WriteLine($"Making API request to: {url.Replace(API_KEY, "***")}");
                
                // Add timeout to prevent hanging requests
                using var cts = new System.Threading.CancellationTokenSource();
                // Same 10-second limit as the coordinates lookup; unlike it, no status line is
                // logged before the success check.
                cts.CancelAfter(TimeSpan.FromSeconds(10)); // 10 second timeout
                
                // Make the request
                using var response = await _httpClient.GetAsync(url, cts.Token);
                
                // Process successful responses
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // The whole reply is logged here, with no 500-character cut.
                    Console.WriteLine($"API response: {content}");
                    
                    if (string.IsNullOrEmpty(content))
                    {
                        Console.WriteLine("Empty response content");
                        return null;
                    }
                    
                    try
                    {
                        // Parse the JSON response
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var weatherData = JsonSerializer.Deserialize<WeatherData>(content, options);
                        
                        if (weatherData == null)
                        {
                            Console.WriteLine("Failed to deserialize weather data (null result)");
                            return null;
                        }
                        
                        // Check if HTTPS is restricted and try the fallback
                        if (weatherData.HasError && 
                            weatherData.Error?.Code == 105 && 
                            weatherData.Error?.Type == "https_access_restricted")
                        {
                            Console.WriteLine("HTTPS access is restricted on the free plan. Trying the fallback endpoint.");
                            // The same city string goes to the fallback, which escapes it again
                            // from the raw value, not from the escaped one.
                            return await GetWeatherByCityFallbackAsync(city);
                        }
                        
                        if (weatherData.HasError)
                        {
                            Console.WriteLine($"API error: {weatherData.Error?.Info}");
                            return null;
                        }
                        
                        // Ensure all required properties are initialized
                        EnsureWeatherDataPropertiesInitialized(weatherData);
                        
                        return weatherData;
                    }
                    catch (JsonException ex)
                    {
                        Console.WriteLine($"JSON parsing error: {ex.Message}");
                        return null;
                    }
                }
                else
                {
                    Console.WriteLine($"API request failed with status code: {response.StatusCode}");
                    return null;
                }
            }
            catch (TaskCanceledException)
            {
                Console.WriteLine($"API request timed out");
                return null;
            }
            catch (Exception ex)
            {
                // A null city makes Uri.EscapeDataString throw ArgumentNullException, which ends
                // here and yields null.
                Console.WriteLine($"Error in GetWeatherByCityAsync: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Same parse-and-check sequence as the coordinates fallback but with shorter logging;
        /// called only from GetWeatherByCityAsync and never re-checks code 105.
        /// </summary>
        private async Task<WeatherData?> GetWeatherByCityFallbackAsync(string city)
        {
            try
            {
                // Use the API's own HTTPS endpoint as fallback
                string url = $"https://api.weatherstack.com/current?access_key={API_KEY}&query={Uri.EscapeDataString(city)}";
                
                Console.WriteLine($"Trying fallback: {url.Replace(API_KEY, "***")}");
                
                // Make the request without a timeout
                using var response = await _httpClient.GetAsync(url);
                
                if (response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // Logs the complete body before the empty check, so an empty reply prints the
                    // bare prefix first.
                    Console.WriteLine($"Fallback API response: {content}");
                    
                    if (string.IsNullOrEmpty(content))
                    {
                        Console.WriteLine("Empty response content from fallback request");
                        return null;
                    }
                    
                    try
                    {
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var weatherData = JsonSerializer.Deserialize<WeatherData>(content, options);
                        
                        if (weatherData == null)
                        {
                            Console.WriteLine("Failed to deserialize weather data (null result)");
                            return null;
                        }
                        
                        if (weatherData.HasError)
                        {
                            // Only the info text is logged here, not code and type as in the
                            // coordinates fallback.
                            Console.WriteLine($"API error from fallback request: {weatherData.Error?.Info}");
                            return null;
                        }
                        
                        // Ensure all required properties are initialized
                        EnsureWeatherDataPropertiesInitialized(weatherData);
                        
                        return weatherData;
                    }
                    catch (JsonException ex)
                    {
                        Console.WriteLine($"JSON parsing error from fallback request: {ex.Message}");
                        return null;
                    }
                }
                else
                {
                    Console.WriteLine($"Fallback API request failed with status code: {response.StatusCode}");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error fetching weather data from fallback: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Replaces null members left by an explicit JSON null, so callers can read nested fields
        /// without null checks; value-type fields such as Temperature already default to 0 when
        /// missing.
        /// </summary>
        private void EnsureWeatherDataPropertiesInitialized(WeatherData weatherData)
        {
            if (weatherData == null) return;
            
            // Ensure Location, Current and Error objects exist
            weatherData.Location ??= new Location();
            weatherData.Current ??= new Current();
            // Because Error is filled with an empty ErrorInfo, HasError reads false afterwards
            // even on data that had no error block.
            weatherData.Error ??= new ErrorInfo();
            
            // Ensure Location properties are initialized
            weatherData.Location.Name ??= string.Empty;
            weatherData.Location.Country ??= string.Empty;
            weatherData.Location.Region ??= string.Empty;
            weatherData.Location.Latitude ??= string.Empty;
            weatherData.Location.Longitude ??= string.Empty;
            weatherData.Location.LocalTime ??= string.Empty;
            
            // Ensure Current properties are initialized
            weatherData.Current.WeatherIcons ??= Array.Empty<string>();
            weatherData.Current.WeatherDescriptions ??= Array.Empty<string>();
            weatherData.Current.IsDay ??= string.Empty;
            
            // Ensure Error properties are initialized
            if (weatherData.Error != null)
            {
                weatherData.Error.Type ??= string.Empty;
                weatherData.Error.Info ??= string.Empty;
            }
        }
        
        // Adjust water intake based on weather conditions
        public double AdjustWaterIntakeBasedOnWeather(double baseIntake, WeatherData weatherData)
        {
            // Without weather the base is returned unrounded; with data it is always rounded, so a
            // base of 2150 at 20 °C and 50% humidity becomes 2200.
            if (weatherData == null || weatherData.Current == null)
                return baseIntake;
            
            // Temperature and humidity factors multiply, e.g. base 2100 at 32 °C and 80% humidity:
            // 2100 × 1.2 = 2520, × 1.05 = 2646, rounded to 2600. The bounds are strict, so exactly
            // 30 °C gets 1.1 and exactly 5 °C gets no change. Math.Round rounds halves to even, so
            // 2650 ml gives 2600, not 2700.
            double adjustedIntake = baseIntake;
            
            // Temperature adjustments
            if (weatherData.Current.Temperature > 30) // Hot weather
                adjustedIntake *= 1.2; // +20%
            else if (weatherData.Current.Temperature > 25) // Warm weather
                adjustedIntake *= 1.1; // +10%
            else if (weatherData.Current.Temperature < 5) // Cold weather
                adjustedIntake *= 0.95; // -5%
            
            // Humidity adjustments
            if (weatherData.Current.Humidity > 70) // High humidity
                adjustedIntake *= 1.05; // +5%
            
            // Round to the nearest 100 ml
            return Math.Round(adjustedIntake / 100) * 100;
        }
    }
} 
