// Runs the lidar stand-in: dotnet run --project stubs/HexagonLidar -- [port] [username] [password]
using HexagonLidar.StandIn;

var port = args.Length > 0 ? int.Parse(args[0]) : 50051;
await using var lidar = await LidarStandIn.StartAsync(port, args.Length > 1 ? args[1] : "admin", args.Length > 2 ? args[2] : "secret");
Console.WriteLine($"Lidar stand-in on 127.0.0.1:{port}; type 'drop' to end the streams, 'fail' to fail the detected-object stream, 'quit' to stop.");
while (Console.ReadLine() is { } line && line != "quit")
    if (line == "drop") lidar.DropStreams();
    else if (line == "fail") lidar.FailDetectedObjects();
