/*
 * Calls WeatherService directly against a local WeatherApiServer whose URL is passed through
 * WEATHER_API_URL. It checks the parsed London data, a coordinate lookup that picks the nearest
 * city, and null results for an unknown city or a stopped server.
 */
using HydroPal.Services;
using WeatherServer;

namespace HydroPal.Tests;

/// <summary>WeatherService against the weather API stand-in on a free loopback port.</summary>
public class WeatherServiceTests : IDisposable
{
    private readonly WeatherApiServer _server = new();

    /// <summary>
    /// Set in the constructor so that each test's WeatherService, built afterwards, points at this
    /// test's server.
    /// </summary>
    public WeatherServiceTests() => Environment.SetEnvironmentVariable("WEATHER_API_URL", _server.Url);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WEATHER_API_URL", null);
        _server.Dispose();
    }

    [Fact]
    public async Task CityByNameReachesWeatherData()
    {
        var weather = await new WeatherService().GetWeatherByCityAsync("london");

        Assert.NotNull(weather);
        Assert.Equal("London", weather.Location.Name);
        Assert.Equal("United Kingdom", weather.Location.Country);
        Assert.Equal(12, weather.Current.Temperature);
        Assert.Equal(82, weather.Current.Humidity);
        Assert.Equal(10, weather.Current.FeelsLike);
        Assert.Equal(new[] { "Light Rain" }, weather.Current.WeatherDescriptions);
        Assert.Equal("yes", weather.Current.IsDay);
    }

    [Fact]
    public async Task CoordinatesResolveToTheNearestCity()
    {
        // These coordinates are not Paris itself, so the test depends on the server resolving them
        // to the closest known city.
        var weather = await new WeatherService().GetWeatherByCoordinatesAsync(48.1, 1.9);

        Assert.Equal("Paris", weather?.Location.Name);
    }

    [Fact]
    public async Task UnknownCityGivesNull()
    {
        Assert.Null(await new WeatherService().GetWeatherByCityAsync("Atlantis"));
    }

    [Fact]
    public async Task NoServerGivesNull()
    {
        _server.Dispose();

        Assert.Null(await new WeatherService().GetWeatherByCityAsync("London"));
    }
}
