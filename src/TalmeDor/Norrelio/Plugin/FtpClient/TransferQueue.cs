/*
 * Serialises FTP/SFTP uploads and downloads through one background worker. Callers add items with
 * TryEnqueue, which rejects an item whose direction and remote path are already pending and drops
 * items when the channel is full. StartAsync must run before anything is processed. The worker
 * then reads each item and runs it on the transport supplied by the ConnectionSupervisor. A failed
 * item is re-queued with a growing delay until the retry limit is reached. Each final outcome
 * clears the pending key and raises TransferCompleted on the worker's thread.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using ElviZo.Logging;
using Norrelio.Plugin.FtpClient.Transport;

namespace Norrelio.Plugin.FtpClient;

/// <summary>
/// Thread-safe transfer queue with bounded channel, deduplication, resilience retries.
/// Uses a producer-consumer pattern: callers enqueue TransferItems,
/// a background worker drains the queue and performs actual transfers.
/// </summary>
internal sealed class TransferQueue : IAsyncDisposable
{
    private readonly Channel<TransferItem> _channel;
    /// <summary>
    /// Keys of items queued or in progress, compared case-insensitively; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly int _maxRetries;
    private readonly ConnectionSupervisor _supervisor;
    private readonly IAviLogger? _log;
    private Task? _workerTask;
    private CancellationTokenSource? _cts;

    public event Action<TransferItem, TransferResult>? TransferCompleted;

    public TransferQueue(ConnectionSupervisor supervisor, int maxRetries, IAviLogger? log)
    {
        _supervisor = supervisor;
        _maxRetries = maxRetries;
        _log = log;
        // The capacity is 256 items. Writes use TryWrite, so a full channel returns false at once
        // instead of waiting. SingleReader matches the one worker loop.
        _channel = Channel.CreateBounded<TransferItem>(new BoundedChannelOptions(256)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
        });
    }

    public EnqueueResult TryEnqueue(TransferItem item)
    {
        // The key is claimed before writing so that two callers racing with the same key cannot
        // both get in.
        if (!_pending.TryAdd(item.DeduplicationKey, 0))
        {
            _log?.Debug($"Transfer already pending, skipped duplicate: {item.DeduplicationKey}");
            return EnqueueResult.Duplicate;
        }

        if (!_channel.Writer.TryWrite(item))
        {
            // Releases the key so the same transfer can be enqueued again later.
            _pending.TryRemove(item.DeduplicationKey, out _);
            _log?.Warn($"Transfer queue full, dropped: {item.DeduplicationKey}");
            return EnqueueResult.QueueFull;
        }

        _log?.Debug($"Enqueued transfer: {item.DeduplicationKey}");
        return EnqueueResult.Success;
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Linking the tokens lets StopAsync cancel the worker even if the caller's token never
        // fires.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The loop runs on its own and is not awaited here; StopAsync awaits it.
        _workerTask = WorkerLoopAsync(_cts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        // Completing the writer makes later TryEnqueue and retry writes fail. The cancel then ends
        // the read loop without draining any items still queued.
        _channel.Writer.TryComplete();
        _cts?.Cancel();
        if (_workerTask != null)
        {
            try { await _workerTask.ConfigureAwait(false); }
            catch { /* swallow shutdown exceptions */ }
        }
    }

    private async Task WorkerLoopAsync(CancellationToken ct)
    {
        try
        {
            // Items are processed one at a time, so only one transfer runs at once.
            await foreach (var item in _channel.Reader.ReadAllAsync(ct).ConfigureAwait(false))
            {
                await ProcessItemAsync(item, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { /* normal shutdown */ }
        catch (Exception ex)
        {
            _log?.Error($"Transfer queue worker failed: {ex.Message}");
        }
    }

    private const int RetryDelayMs = 2000;

    private async Task ProcessItemAsync(TransferItem item, CancellationToken ct)
    {
        // Counted before the attempt, so the first run is attempt 1.
        item.Attempts++;
        TransferResult result;

        var resultItem = new TransferResult
        {
            Operation = item.Direction == TransferDirection.Upload ? "upload" : "download",
            LocalPath = item.LocalPath,
            RemotePath = item.RemotePath,
        };

        try
        {
            var transport = await _supervisor.GetTransportAsync(ct).ConfigureAwait(false);
            if (item.Direction == TransferDirection.Upload)
            {
                await transport.UploadAsync(item.LocalPath, item.RemotePath, ct).ConfigureAwait(false);
                var fi = new FileInfo(item.LocalPath);
                // Size is read from the local file after the transfer; it is 0 if the file does
                // not exist.
                resultItem.Size = fi.Exists ? fi.Length : 0;
            }
            else
            {
                await transport.DownloadAsync(item.RemotePath, item.LocalPath, ct).ConfigureAwait(false);
                var fi = new FileInfo(item.LocalPath);
                resultItem.Size = fi.Exists ? fi.Length : 0;
            }

            resultItem.Success = true;
            resultItem.Timestamp = DateTimeOffset.UtcNow;
            result = resultItem;

            _log?.Info($"Transfer completed: {item.DeduplicationKey} (attempt {item.Attempts})");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            resultItem.Success = false;
            resultItem.Error = ex.Message;
            resultItem.Timestamp = DateTimeOffset.UtcNow;

            // _maxRetries counts total attempts. With 3, failures on attempts 1 and 2 are
            // re-queued, and the third failure is final.
            if (item.Attempts < _maxRetries)
            {
                _log?.Warn($"Transfer failed (attempt {item.Attempts}/{_maxRetries}), retrying: {item.DeduplicationKey} — {ex.Message}");
                // The delay grows linearly: 2000 ms after attempt 1 and 4000 ms after attempt 2.
                // The worker waits here, so no other item is processed in the meantime.
                await Task.Delay(RetryDelayMs * item.Attempts, ct).ConfigureAwait(false);
                // On a successful re-queue the key stays pending and no event is raised; only the
                // final outcome is reported.
                if (_channel.Writer.TryWrite(item))
                    return;
                _log?.Warn($"Transfer queue full, dropped: {item.DeduplicationKey}");
            }
            else
            {
                _log?.Error($"Transfer dropped after {_maxRetries} retries: {item.DeduplicationKey} — {ex.Message}");
            }
            result = resultItem;
        }

        // Reached on success, on the final failure, or when a retry could not be re-queued; each
        // of these is reported as a completed transfer.
        _pending.TryRemove(item.DeduplicationKey, out _);
        TransferCompleted?.Invoke(item, result);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // The linked token source is disposed only after the worker has finished.
        _cts?.Dispose();
    }
}
