/*
 * Wraps the host's services for tests. The constructor subscribes to the source manager's value
 * and state events and appends each one to a concurrent queue. UpsertAsync and SendAsync go
 * through the host's IPC and assert success. WaitForValue and WaitForState poll the queues through
 * WaitFor until a match appears or the wait times out. HostTests gives each test its own TestHost
 * and stops all of that host's sources on dispose.
 */
using System.Collections.Concurrent;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Host;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>
/// The example host's services, as the host joins them, with every published value and state
/// change recorded.
/// </summary>
public sealed class TestHost : IAsyncDisposable
{
    public HostServices Host { get; } = new(NullAviLogger.Instance);
    /// <summary>
    /// These queues keep the whole history of a run, so waits also see values from before they
    /// started. They are concurrent because the events are raised from the adapters' own work while
    /// the test thread reads.
    /// </summary>
    public ConcurrentQueue<(string Source, SourceItemValue Value)> Values { get; } = new();
    public ConcurrentQueue<(string Source, SourceConnectionState State)> States { get; } = new();

    public TestHost()
    {
        // One published batch can carry several values, and each is queued with the publishing
        // adapter's source name.
        Host.Sources.ValuesPublished += (a, s) => { foreach (var v in s.Values) Values.Enqueue((a.SourceName, v)); };
        Host.Sources.ConnectionStateChanged += (a, s, _) => States.Enqueue((a.SourceName, s));
    }

    public async Task<ISourceAdapter> UpsertAsync(SourceDto source)
    {
        var response = await Host.Ipc.SendAsync(new IpcRequestEnvelope { Command = IpcCommand.UpsertSource, Payload = new UpsertSourceRequest { Source = source } });
        Assert.Equal(IpcResultCode.Success, response.Code);
        // The adapter is found by the Id on the DTO. Single throws if no adapter or several
        // adapters match.
        return Host.Sources.Adapters.Single(a => a.SourceId == source.Id);
    }

    public async Task<T> SendAsync<T>(IpcCommand command, object payload)
    {
        var response = await Host.Ipc.SendAsync(new IpcRequestEnvelope { Command = command, Payload = payload });
        Assert.Equal(IpcResultCode.Success, response.Code);
        return IpcPayload.As<T>(response.Payload)!;
    }

    public SourceItemValue WaitForValue(string source, string itemId, Func<SourceItemValue, bool>? match = null) =>
        WaitFor(() => Values.LastOrDefault(v => v.Source == source && v.Value.ItemId == itemId && (match?.Invoke(v.Value) ?? true)).Value);

    public void WaitForState(string source, SourceConnectionState state, int count = 1) =>
        WaitFor(() => States.Count(s => s.Source == source && s.State == state) >= count ? "" : null);

    /// <summary>A TCP port of 127.0.0.1 that nothing listens on now.</summary>
    public static int FreeTcpPort()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped at once so
        // the caller can bind that port.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static T WaitFor<T>(Func<T?> probe, int timeoutMs = 10000)
    {
        // The deadline is fixed once, and the probe is tried before each deadline check. With the
        // default 10000 ms and a 20 ms sleep, that allows roughly 500 probes before the
        // TimeoutException.
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            if (probe() is { } found) return found;
            if (DateTime.UtcNow > until) throw new TimeoutException("The expected event did not come.");
            // Thread.Sleep blocks the calling thread between probes; it does not yield to an async
            // scheduler.
            Thread.Sleep(20);
        }
    }

    public ValueTask DisposeAsync() => new(Host.Sources.StopAllAsync());
}

/// <summary>Base of the test classes that run sources through the host: xunit disposes it after each test.</summary>
public abstract class HostTests : IAsyncLifetime
{
    /// <summary>
    /// xunit builds a new instance of the test class for each test, so every test gets a fresh host
    /// and empty queues.
    /// </summary>
    protected readonly TestHost _host = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public virtual Task DisposeAsync() => _host.DisposeAsync().AsTask();
}
