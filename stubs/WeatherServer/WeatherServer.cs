// Stand-in for the weather API that WeatherService asks (GET /current?access_key=…&query=…), which
// these machines cannot reach. It answers on 127.0.0.1 from the cities in cities.json: a query that
// names a city (any case) gets that city's current weather, a "lat,lon" query the nearest city's.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace WeatherServer;

public class City
{
    public string Name { get; set; } = "";
    public string Country { get; set; } = "";
    public string Region { get; set; } = "";
    public double Lat { get; set; }
    public double Lon { get; set; }
    public double UtcOffset { get; set; }
    public int Temperature { get; set; }
    public int Humidity { get; set; }
    public int Feelslike { get; set; }
    public string Description { get; set; } = "";
    public string IsDay { get; set; } = "";
}

public sealed class WeatherApiServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpListener _listener = new();
    private readonly List<City> _cities;

    /// <summary>Starts serving on the given loopback port; 0 takes a free one.</summary>
    public WeatherApiServer(int port = 0, string? citiesFile = null)
    {
        citiesFile ??= Path.Combine(AppContext.BaseDirectory, "cities.json");
        _cities = JsonSerializer.Deserialize<List<City>>(File.ReadAllText(citiesFile), Json)!;
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/current";
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The base URL for WEATHER_API_URL.</summary>
    public string Url { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            var request = context.Request;
            var body = request.Url!.AbsolutePath.TrimEnd('/') == "/current"
                ? Answer(request.QueryString["access_key"], request.QueryString["query"])
                : Error(404, "invalid_api_function", "This API function does not exist.");
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, Json));
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>The API's answer to one request: the weather of the city the query names, or an error.</summary>
    public object Answer(string? accessKey, string? query)
    {
        // Any non-empty key is accepted, whereas the real service also rejects a key it does not
        // know.
        if (string.IsNullOrEmpty(accessKey))
            return Error(101, "missing_access_key", "You have not supplied an API Access Key.");
        if (string.IsNullOrWhiteSpace(query))
            return Error(601, "missing_query", "Please specify a valid location identifier using the query parameter.");
        var city = Find(query.Trim());
        if (city == null)
            return Error(615, "request_failed", "Your API request failed. Please try again or contact support.");
        // The answer carries only these fields, with no icon URLs, and its local time comes from a
        // fixed UTC offset that ignores daylight saving.
        return new
        {
            Location = new
            {
                city.Name,
                city.Country,
                city.Region,
                Lat = city.Lat.ToString(CultureInfo.InvariantCulture),
                Lon = city.Lon.ToString(CultureInfo.InvariantCulture),
                Localtime = DateTime.UtcNow.AddHours(city.UtcOffset).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            },
            Current = new
            {
                city.Temperature,
                WeatherDescriptions = new[] { city.Description },
                WeatherIcons = Array.Empty<string>(),
                city.IsDay,
                city.Humidity,
                city.Feelslike,
            },
        };
    }

    /// <summary>
    /// Only cities listed in the file can be found: a name must match exactly apart from case, with
    /// any text after the first comma ignored, and coordinates give the nearest listed city however
    /// far off it is.
    /// </summary>
    private City? Find(string query)
    {
        var parts = query.Split(',');
        if (parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
        {
            return _cities.MinBy(c => Distance(lat, lon, c.Lat, c.Lon));
        }
        // "London" or "London, United Kingdom"
        return _cities.FirstOrDefault(c => string.Equals(c.Name, parts[0].Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Great-circle distance in km.</summary>
    private static double Distance(double lat1, double lon1, double lat2, double lon2)
    {
        static double Rad(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(Rad(lat2 - lat1) / 2), 2)
              + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Pow(Math.Sin(Rad(lon2 - lon1) / 2), 2);
        return 2 * 6371 * Math.Asin(Math.Sqrt(a));
    }

    private static object Error(int code, string type, string info) =>
        new { Success = false, Error = new { Code = code, Type = type, Info = info } };

    public void Dispose() => _listener.Close();
}
