// Starts the weather API stand-in: dotnet WeatherServer.dll [PORT]  (no port: a free one)
using WeatherServer;

var server = new WeatherApiServer(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine($"Weather API stand-in listening on {server.Url}");
await Task.Delay(Timeout.Infinite);
