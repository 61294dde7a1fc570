// Stand-in for the Hexagon lidar device (it cannot be had here): a plain gRPC server on
// 127.0.0.1 that checks the login, hands out a token, and streams a zone alarm and a detected
// object every interval to callers that send the token; DropStreams ends every open stream, and
// FailDetectedObjects ends the detected-object streams with an error while the main ones go on.
using A8VgrpcApi;
using Grpc.Core;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace HexagonLidar.StandIn;

public sealed class LidarStandIn : IAsyncDisposable
{
    private readonly WebApplication _app;
    private CancellationTokenSource _drop = new();
    private CancellationTokenSource _fail = new();

    private LidarStandIn(WebApplication app) => _app = app;

    public string Username { get; init; } = "admin";
    public string Password { get; init; } = "secret";
    public TimeSpan Interval { get; init; } = TimeSpan.FromMilliseconds(200);
    internal string Token { get; } = Guid.NewGuid().ToString("N");
    internal CancellationToken DropToken => _drop.Token;
    internal CancellationToken FailToken => _fail.Token;

    public static async Task<LidarStandIn> StartAsync(int port, string username = "admin", string password = "secret")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(k => k.Listen(System.Net.IPAddress.Loopback, port, o => o.Protocols = HttpProtocols.Http2));
        builder.Services.AddGrpc();
        var holder = new Holder();
        builder.Services.AddSingleton(holder);
        var app = builder.Build();
        var lidar = holder.Lidar = new LidarStandIn(app) { Username = username, Password = password };
        app.MapGrpcService<Auth>();
        app.MapGrpcService<Main>();
        await app.StartAsync();
        return lidar;
    }

    public void DropStreams() => CancelAndRenew(ref _drop);

    public void FailDetectedObjects() => CancelAndRenew(ref _fail);

    /// <summary>Cancels the streams that hold the token, and hands later streams a fresh one.</summary>
    private static void CancelAndRenew(ref CancellationTokenSource source)
    {
        var old = source;
        source = new CancellationTokenSource();
        old.Cancel();
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    internal sealed class Holder { public LidarStandIn? Lidar; }

    private sealed class Auth(Holder holder) : AuthenticationService.AuthenticationServiceBase
    {
        public override Task<LoginResponse> Login(LoginData request, ServerCallContext context)
        {
            var lidar = holder.Lidar!;
            if (request.Credentials?.Username != lidar.Username || request.Credentials.Password != lidar.Password)
                throw new RpcException(new Grpc.Core.Status(StatusCode.Unauthenticated, "Invalid username or password."));
            return Task.FromResult(new LoginResponse { Status = A8VgrpcApi.Status.Ok, Token = lidar.Token });
        }
    }

    private sealed class Main(Holder holder) : MainService.MainServiceBase
    {
        public override Task StartStream(StartStreamRequest request, IServerStreamWriter<Items> stream, ServerCallContext context) =>
            Stream(context, default, n => stream.WriteAsync(new Items { Items_ = { new Item { Action = ItemActionType.Add, ZoneAlarm = new ZoneAlarm { Id = $"{n % 3}", ZoneId = "zone-1" } } } }));

        public override Task StartCustomStream(CustomStreamRequest request, IServerStreamWriter<CustomStream> stream, ServerCallContext context) =>
            Stream(context, holder.Lidar!.FailToken, n => stream.WriteAsync(new CustomStream
            {
                DetectedObjects = new DetectedObjects
                {
                    DetectedObjects_ =
                    {
                        new DetectedObject
                        {
                            Id = $"obj-{n % 2}", Type = DetectedObjectType.ObjectIntruder, Activity = 0.5f, PointsCount = 42, ZoneId = "zone-1",
                            ScenePlacement = new ScenePlacement { Position = new Vector3 { X = n, Y = 2, Z = 0.5f } },
                            Extent = new Vector3 { X = 0.6f, Y = 0.4f, Z = 1.8f }, Velocity = new Vector3 { X = 1 },
                            AiDetectedClass = AIDetectedClass.Human,
                        },
                    },
                },
            }));

        private async Task Stream(ServerCallContext context, CancellationToken fail, Func<int, Task> write)
        {
            var lidar = holder.Lidar!;
            if (context.RequestHeaders.GetValue("token") != lidar.Token)
                throw new RpcException(new Grpc.Core.Status(StatusCode.Unauthenticated, "Missing or wrong token."));
            using var ends = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken, lidar.DropToken, fail);
            try
            {
                for (var n = 0; ; n++)
                {
                    await write(n);
                    await Task.Delay(lidar.Interval, ends.Token);
                }
            }
            catch (OperationCanceledException) when (fail.IsCancellationRequested)
            {
                throw new RpcException(new Grpc.Core.Status(StatusCode.Internal, "Detected-object stream failed."));
            }
            catch (OperationCanceledException) when (!context.CancellationToken.IsCancellationRequested)
            {
                // Dropped by the stand-in: the stream simply ends.
            }
        }
    }
}
