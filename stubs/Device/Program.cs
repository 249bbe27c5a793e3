// Starts HydroPal on the phone stand-in: dotnet Device.dll [--data DIR]
// Each screen is printed to standard output; commands are read line by line from standard input.
// The app's own console output goes to DIR/app.log, as a phone's log does.
using DeviceStandIn;

var data = Path.GetFullPath(args.Length > 1 && args[0] == "--data" ? args[1] : ".data");
Directory.CreateDirectory(data);
var screen = Console.Out;
Console.SetOut(new StreamWriter(Path.Combine(data, "app.log"), append: true) { AutoFlush = true });
screen.WriteLine($"HydroPal on the phone stand-in. Commands: {Phone.Commands}");
using var phone = new Phone(data);
screen.WriteLine(phone.Screen());
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    screen.WriteLine($"> {line}");
    screen.WriteLine(phone.Execute(line));
}
