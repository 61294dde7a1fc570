// Runs the OPC UA stand-in server: dotnet run --project stubs/OpcUa -- [port] [user password]
using OpcUa.StandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 4840;
var server = new UaServer(args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null);
server.Start(port);
Console.WriteLine($"OPC UA stand-in listening on opc.tcp://127.0.0.1:{server.Port}; type quit to stop");
while (Console.ReadLine() is { } line && line.Trim() != "quit") { }
server.Stop();
