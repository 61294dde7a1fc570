/*
 * Exercises the shared source adapter base through ProbeAdapter, a minimal subclass whose
 * overrides only count writes, check the started state and can be made to throw on start. The
 * first four tests drive the probe directly: capability gating, the value cache fed by published
 * snapshots, the start/stop guard, and the state a failed start leaves behind. The last two go
 * through a TestHost, its IPC commands and its source registry, using real loopback sockets for
 * the TCP client type.
 */
using System.Net;
using System.Net.Sockets;
using ElviZo.Contracts.Ipc;
using ElviZo.Contracts.Sources;
using TalmeDor.Sources;
using TalmeDor.Sources.Abstractions;

namespace Norrelio.Tests;

/// <summary>The adapter base rules the parts rest on, and the host's upsert.</summary>
public sealed class SourceAdapterBaseTests
{
    private sealed class ProbeAdapter(SourceCapabilities capabilities) : SourceAdapterBase(new SourceDto { Name = "probe" }, capabilities)
    {
        // Counts entries into OnWriteAsync. It stays 0 when the base refuses a call before
        // reaching the override, which is how the gating test shows the check lives in the base.
        public int OverrideCalls;
        public Exception? StartFailure;

        // Throws synchronously from the call itself rather than returning a faulted task, so the
        // base's start path must cope with an exception raised by OnStartAsync directly.
        protected override Task OnStartAsync(CancellationToken ct) => StartFailure != null ? throw StartFailure : Task.CompletedTask;
        protected override Task OnStopAsync(CancellationToken ct) => Task.CompletedTask;
        protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct) => Task.FromResult(new SourceTestResult { Success = true });
        protected override Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
        {
            OverrideCalls++;
            // Checking inside the override means a write before StartAsync or after StopAsync
            // throws InvalidOperationException instead of returning a failed result, as the
            // start/stop test expects.
            EnsureStarted();
            return Task.FromResult(new SourceWriteResult { Success = true });
        }

        // Values carry no timestamp here, so the non-default timestamp asserted later must be
        // stamped by the base when it publishes.
        public Task Publish(params (string Id, int Value)[] values) => PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            Values = values.Select(v => new SourceItemValue { ItemId = v.Id, Value = SourceValueData.FromInt32(v.Value) }).ToList(),
        });

        // Exposes the protected re-publish of everything currently cached, as one snapshot.
        public Task Republish() => PublishCacheValuesAsync();
    }

    private static readonly SourceCapabilities All = new() { CanBrowseCatalog = true, CanReadValues = true, CanWriteValues = true, CanExecuteCommands = true };

    [Fact]
    public async Task Capabilities_gate_the_public_calls()
    {
        // No capabilities are set, and the adapter is started first so every refusal below comes
        // from the capability check, not the started state.
        var adapter = new ProbeAdapter(new SourceCapabilities());
        await adapter.StartAsync();
        // A refused browse yields null, while read, write and execute return results whose Error
        // contains "not supported".
        Assert.Null(await adapter.BrowseCatalogAsync(false));
        Assert.Contains("not supported", (await adapter.ReadAsync(new SourceReadRequest { ItemId = "a" })).Error);
        Assert.Contains("not supported", (await adapter.WriteAsync(new SourceWriteRequest { ItemId = "a" })).Error);
        Assert.Contains("not supported", (await adapter.ExecuteAsync(new SourceCommandRequest { ItemId = "a" })).Error);
        Assert.Equal(0, adapter.OverrideCalls);
        // With the capability, a command the adapter does not override is still refused.
        Assert.False((await new ProbeAdapter(All).ExecuteAsync(new SourceCommandRequest { ItemId = "a" })).Success);
    }

    [Fact]
    public async Task Published_values_are_cached_raised_and_answer_read_and_refresh()
    {
        var adapter = new ProbeAdapter(All);
        var raised = new List<SourceValuesSnapshot>();
        adapter.ValuesPublished += (_, s) => raised.Add(s);

        // "A" and then "a" land in one cache entry: reading "a" gives 3 and a full refresh holds 2
        // values. So item ids match without regard to case.
        await adapter.Publish(("A", 1), ("b", 2));
        await adapter.Publish(("a", 3));
        Assert.Equal(2, raised.Count);
        Assert.NotEqual(default, raised[0].Values[0].Timestamp);

        var read = await adapter.ReadAsync(new SourceReadRequest { ItemId = "a" });
        Assert.True(read.Success && read.ItemValue!.FromCache);
        Assert.Equal(3, read.ItemValue.Value.Int32Value);
        Assert.False((await adapter.ReadAsync(new SourceReadRequest { ItemId = "missing" })).Success);

        // A null id list asks for every cached value and comes back marked as a full snapshot.
        var all = await adapter.RefreshValuesAsync(null);
        Assert.True(all!.FullSnapshot);
        Assert.Equal(2, all.Values.Count);
        // "B" finds the entry published as "b", with value 2.
        var one = await adapter.RefreshValuesAsync(["B"]);
        Assert.Equal(2, Assert.Single(one!.Values).Value.Int32Value);

        raised.Clear();
        // One event carries both cached values, "a"=3 and "b"=2.
        await adapter.Republish();
        Assert.Equal(2, Assert.Single(raised).Values.Count);
    }

    [Fact]
    public async Task EnsureStarted_refuses_work_before_start_and_after_stop()
    {
        var adapter = new ProbeAdapter(All);
        // Before start the write throws, even with the write capability present.
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.WriteAsync(new SourceWriteRequest()));
        await adapter.StartAsync();
        Assert.True((await adapter.WriteAsync(new SourceWriteRequest())).Success);
        await adapter.StopAsync();
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.WriteAsync(new SourceWriteRequest()));
    }

    [Fact]
    public async Task A_failing_start_leaves_the_adapter_stopped_in_error()
    {
        var adapter = new ProbeAdapter(All) { StartFailure = new IOException("no device") };
        await Assert.ThrowsAsync<IOException>(() => adapter.StartAsync());
        // The exception propagates, the state is Error, and writes are still refused, so a failed
        // start does not count as started.
        Assert.Equal(SourceConnectionState.Error, adapter.ConnectionState);
        await Assert.ThrowsAsync<InvalidOperationException>(() => adapter.WriteAsync(new SourceWriteRequest()));
    }

    [Fact]
    public async Task Browse_works_without_start_through_the_host()
    {
        await using var host = new TestHost();
        var response = await host.SendAsync<BrowseSourceCatalogResponse>(IpcCommand.BrowseSourceCatalog,
            new BrowseSourceCatalogRequest { Source = new SourceDto { SourceType = "norrelio.plugin.tcpclient", HostOrUrl = "127.0.0.1", Port = 1 } });
        Assert.True(response.Success);
        Assert.Contains(response.Catalog!.Items, i => i.Id == "tcp:send_data");
    }

    [Fact]
    public async Task Upsert_replaces_the_running_adapter_of_the_same_source()
    {
        await using var host = new TestHost();
        // Port 0 lets the OS choose two free loopback ports.
        var first = new TcpListener(IPAddress.Loopback, 0);
        var second = new TcpListener(IPAddress.Loopback, 0);
        first.Start();
        second.Start();
        var source = new SourceDto { Name = "tcp", SourceType = "norrelio.plugin.tcpclient", HostOrUrl = "127.0.0.1", Port = ((IPEndPoint)first.LocalEndpoint).Port };
        var old = await host.UpsertAsync(source);
        // Accepting on the first listener proves the upserted adapter connected. WaitAsync caps
        // the wait at ten seconds.
        using var firstPeer = await first.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));

        // Same Id, different port: the host treats this as the same source and swaps its adapter.
        var moved = new SourceDto { Id = source.Id, Name = "tcp", SourceType = source.SourceType, HostOrUrl = "127.0.0.1", Port = ((IPEndPoint)second.LocalEndpoint).Port };
        var current = await host.UpsertAsync(moved);
        using var secondPeer = await second.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));

        Assert.NotSame(old, current);
        Assert.Equal(SourceConnectionState.Stopped, old.ConnectionState);
        Assert.Same(current, Assert.Single(host.Host.Sources.Adapters));
        // A read returning 0 bytes is end of stream, showing that the replaced adapter closed its
        // connection to the first peer.
        Assert.Equal(0, await firstPeer.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(TimeSpan.FromSeconds(10)));
        first.Stop();
        second.Stop();
    }
}
