// Runs the ONVIF camera stand-in: dotnet run --project stubs/OnvifCamera -- [port] [user] [password]
using OnvifCamera.StandIn;

var camera = await CameraStandIn.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 8080,
    args.Length > 1 ? args[1] : "admin", args.Length > 2 ? args[2] : "secret");
Console.WriteLine($"ONVIF camera stand-in on http://127.0.0.1:{camera.Port}; type quit to stop");
while (Console.ReadLine() is { } line && line.Trim() != "quit") { }
await camera.DisposeAsync();
