// Runs the Milestone API gateway stand-in: dotnet run --project stubs/MilestoneGateway -- [port] [user] [password]
// Type "event <typeId> <cameraId>" to push an event to the subscribers, "quit" to stop.
using MilestoneGateway.StandIn;

var gateway = await GatewayStandIn.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 8081,
    args.Length > 1 ? args[1] : "operator", args.Length > 2 ? args[2] : "secret");
Console.WriteLine($"Milestone API gateway stand-in on http://127.0.0.1:{gateway.Port}; type quit to stop");
while (Console.ReadLine() is { } line && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 3 && words[0] == "event") await gateway.PushEventAsync(words[1], $"cameras/{words[2]}", "pushed from the console");
}
await gateway.DisposeAsync();
