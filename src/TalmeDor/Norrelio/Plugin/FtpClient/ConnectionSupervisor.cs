using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Plugin.FtpClient.Transport;

namespace Norrelio.Plugin.FtpClient;

/// <summary>
/// Maintains a persistent FTP/SFTP connection for the lifetime of a source.
///
/// Responsibilities:
/// - Connect on startup, reconnect automatically on drop
/// - Run keep-alive heartbeats every 5s
/// - Back off to 30s between checks after 5 consecutive failures
/// - Expose IsHealthy so the UI can show connection state at all times
///
/// One supervisor per source instance. The transport inside is shared
/// across all jobs on that source — no per-job connections.
/// </summary>
internal sealed class ConnectionSupervisor : IAsyncDisposable
{
    private readonly FtpClientOptions   _options;
    private readonly IAviLogger?        _log;
    private          IFtpTransport      _transport;
    private          Task?              _monitorTask;
    private          CancellationTokenSource? _cts;
    private          int                _consecutiveFailures;
    private readonly SemaphoreSlim      _connectLock = new(1, 1);
    private readonly SemaphoreSlim      _healthySignal = new(0, 1);

    // Heartbeat every 5s when healthy unless ReconnectIntervalMs sets another — detects connection loss quickly
    private const int HeartbeatIntervalMs  = 5_000;
    // Back off to 30s after consecutive failures, or keep a longer ReconnectIntervalMs
    private const int BackoffIntervalMs    = 30_000;
    // Consecutive failures before backing off and reporting Failed
    private const int MaxConsecutiveFailures = 5;

    public bool IsHealthy => _transport.IsConnected;

    /// <summary>
    /// Fired on connection state changes.
    /// </summary>
    public event Action<SourceConnectionState, string>? StateChanged;

    public ConnectionSupervisor(FtpClientOptions options, IAviLogger? log)
    {
        _options   = options;
        _log       = log;
        _transport = CreateTransport(options);
    }

    // ── Public API ────────────────────────────────────────────────────────

    public Task StartAsync(CancellationToken ct)
    {
        _cts         = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Runs on the thread pool so StartAsync returns at once; the monitor loop's connect
        // happens in the background, not before this call returns.
        _monitorTask = Task.Run(() => MonitorLoopAsync(_cts.Token), _cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Cancelling the linked source also wakes any GetTransportAsync waiters, which then throw
        // OperationCanceledException.
        _cts?.Cancel();
        if (_monitorTask != null)
        {
            // The loop catches its own cancellation, but awaiting here still guards against
            // Task.Run being cancelled before it starts.
            try { await _monitorTask.ConfigureAwait(false); }
            catch { /* expected */ }
        }
        // Runs only after the loop has finished, so no reconnect can race this disconnect.
        await _transport.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        StateChanged?.Invoke(SourceConnectionState.Disconnected, "Stopped.");
    }

    /// <summary>
    /// Returns the live transport, waiting for a reconnect if it is down.
    /// Throws OperationCanceledException if cancelled before reconnecting.
    /// </summary>
    public async Task<IFtpTransport> GetTransportAsync(CancellationToken ct)
    {
        if (_transport.IsConnected)
            return _transport;

        // Wait briefly for reconnect — caller decides on timeout
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            ct, _cts?.Token ?? CancellationToken.None);

        // Spin-wait for reconnection (simple polling, not a race condition —
        // _transport.IsConnected is a single boolean read, thread-safe)
        while (!_transport.IsConnected)
        {
            linked.Token.ThrowIfCancellationRequested();
            // Polls every 250 ms; a caller with no timeout waits until a reconnect succeeds or
            // cancellation.
            await Task.Delay(250, linked.Token).ConfigureAwait(false);
        }

        return _transport;
    }

    // ── Monitor loop ──────────────────────────────────────────────────────

    private async Task MonitorLoopAsync(CancellationToken ct)
    {
        try
        {
            StateChanged?.Invoke(SourceConnectionState.Connecting, "Connecting...");
            // A failed first attempt is not retried at once; the next try comes after one
            // heartbeat delay.
            await TryConnectAsync(ct).ConfigureAwait(false);

            while (!ct.IsCancellationRequested)
            {
                // Example: after 5 failed attempts checks drop from every 5s to every 30s (a
                // configured 60s stays 60s), until a connect succeeds and resets the counter.
                int delayMs = _consecutiveFailures >= MaxConsecutiveFailures
                    ? Math.Max(BackoffIntervalMs, _options.ReconnectIntervalMs)
                    : _options.ReconnectIntervalMs > 0 ? _options.ReconnectIntervalMs : HeartbeatIntervalMs;

                await Task.Delay(delayMs, ct).ConfigureAwait(false);

                // Reconnect only fires when the transport itself reports it is down; a live but
                // stale link is not probed here.
                if (!_transport.IsConnected)
                {
                    _log?.Debug($"Connection lost to {_options.Host}:{_options.Port}. Attempting reconnect...");
                    StateChanged?.Invoke(SourceConnectionState.Connecting, "Reconnecting...");
                    await TryConnectAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    // Healthy — reset failure counter if it was climbing
                    if (_consecutiveFailures > 0)
                    {
                        _consecutiveFailures = 0;
                        _log?.Debug($"Connection restored to {_options.Host}:{_options.Port}.");
                    }
                }
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good; nothing restarts it short of a new
            // StartAsync.
            _log?.Error($"Connection supervisor failed: {ex.Message}");
        }
    }

    private async Task TryConnectAsync(CancellationToken ct)
    {
        // Serialises connects so concurrent callers never connect the same shared transport twice.
        await _connectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Rechecked under the lock because another caller may have connected while this one
            // waited.
            if (_transport.IsConnected) return;

            await _transport.ConnectAsync(_options, ct).ConfigureAwait(false);

            // A ConnectAsync that returns without error yet leaves the transport down neither
            // resets nor counts as a failure.
            if (_transport.IsConnected)
            {
                _consecutiveFailures = 0;
                _log?.Debug($"Connected to {_options.Host}:{_options.Port} ({_options.Protocol})");
                StateChanged?.Invoke(SourceConnectionState.Connected,
                    $"Connected to {_options.Host}:{_options.Port}");
            }
        }
        catch (Exception ex)
        {
            // Cancellation lands here too and counts as a failed attempt.
            _consecutiveFailures++;
            _log?.Debug($"Connection attempt {_consecutiveFailures} to {_options.Host}:{_options.Port} failed: {ex.Message}");

            // Failed is raised on the fifth failure and again on every failure after it.
            if (_consecutiveFailures >= MaxConsecutiveFailures)
            {
                StateChanged?.Invoke(SourceConnectionState.Failed,
                    $"Failed after {_consecutiveFailures} attempts: {ex.Message}");
            }
            // else stay in Connecting state — monitor loop will retry
        }
        finally
        {
            _connectLock.Release();
        }
    }

    // ── Factory ───────────────────────────────────────────────────────────

    private static IFtpTransport CreateTransport(FtpClientOptions options)
        => options.Protocol == FtpProtocol.SFTP
            ? new SftpTransport()
            : new FtpTransport();

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // Stop first so the loop and any connect attempt are finished before the transport is
        // released.
        await _transport.DisposeAsync().ConfigureAwait(false);
        _connectLock.Dispose();
        _healthySignal.Dispose();
        _cts?.Dispose();
    }
}
