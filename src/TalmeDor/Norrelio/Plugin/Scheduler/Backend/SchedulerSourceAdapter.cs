/*
 * Runs a set of schedule points as a data source. Settings and points come from the definition's
 * settings, and a PeriodicTimer ticks every EvaluationIntervalSeconds. On each tick,
 * ScheduleEvaluator decides which points fire. A point that fires builds a value shaped by its
 * payload type, stores it as the point's current value and publishes it as a one-item partial
 * snapshot. Last-fired times per point Id live in memory and are cleared on start and stop, so
 * each start begins with no firing history. A write to a point fires it at once.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using TalmeDor.Sources;
using ElviZo.Contracts.Sources;
using ElviZo.Logging;
using Norrelio.Plugin.Scheduler.Contracts;

namespace Norrelio.Plugin.Scheduler.Backend;

/// <summary>
/// Source adapter that checks all points once per tick and publishes a value each time one fires.
/// </summary>
public class SchedulerSourceAdapter : SourceAdapterBase, IDisposable
{
    /// <summary>
    /// Region-scoped logger, or a null logger when none is given, so log calls need no null checks.
    /// </summary>
    private readonly IAviLogger _log;
    /// <summary>
    /// OnStartAsync creates the timer, its cancellation source and the loop task, and OnStopAsync
    /// tears them down; a non-null _cts marks a started adapter.
    /// </summary>
    private PeriodicTimer? _timer;
    private CancellationTokenSource? _cts;
    private Task? _timerTask;

    private SchedulerSettingsDto _settings = new SchedulerSettingsDto();
    private DateTimeOffset _lastCheckTime = DateTimeOffset.UtcNow;

    /// <summary>
    /// Last fire time per point Id, passed to ShouldFire for the one-time, once-per-day, cron and
    /// interval rules. Points sharing an Id share one entry, and a missing entry reads as default.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastFiredTimes = new();
    /// <summary>
    /// Latest published value per point Id, replaced on each fire.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceItemValue> _currentValues = new();
    /// <summary>
    /// Guards the copy of the points list taken at the start of each evaluation.
    /// </summary>
    private readonly object _lockObj = new();

    public SchedulerSourceAdapter(SourceDto definition, SourceCapabilities capabilities, IAviLogger? log = null)
        : base(definition, capabilities)
    {
        _log = log?.ForRegion("Scheduler") ?? NullAviLogger.Instance;
        _settings = ExtractSettings(definition);
    }

    /// <summary>
    /// Missing keys keep the DTO defaults, and an unparsable EvaluationIntervalSeconds leaves 1.
    /// JSON that is empty, invalid or null leaves an empty point list, so a bad list gives a
    /// scheduler with no triggers rather than an error.
    /// </summary>
    private static SchedulerSettingsDto ExtractSettings(SourceDto definition)
    {
        var s = new SchedulerSettingsDto();
        if (definition?.Settings != null)
        {
            s.TimeZoneId = definition.Settings.GetValueOrDefault("TimeZoneId", "Local");
            if (int.TryParse(definition.Settings.GetValueOrDefault("EvaluationIntervalSeconds"), out var el))
            {
                s.EvaluationIntervalSeconds = el;
            }

            if (definition.Settings.TryGetValue("scheduler.pointsJson", out var jsonStr) && !string.IsNullOrWhiteSpace(jsonStr))
            {
                try
                {
                    var list = JsonSerializer.Deserialize<List<SchedulerPointDto>>(jsonStr);
                    if (list != null) s.Points = list;
                }
                catch { }
            }
        }
        return s;
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        // Settings are read again so a changed definition takes effect on restart. Fire history is
        // cleared, so an enabled one-time point whose time has passed fires again on the first
        // tick.
        _settings = ExtractSettings(Definition);
        _lastFiredTimes.Clear();
        _cts = new CancellationTokenSource();

        // The tick is EvaluationIntervalSeconds, at least one second.
        int intervalMs = Math.Max(1, _settings.EvaluationIntervalSeconds) * 1000;
        // Example: EvaluationIntervalSeconds of 0 or -3 gives a 1000 ms period, and 5 gives 5000
        // ms.
        _timer = new PeriodicTimer(TimeSpan.FromMilliseconds(intervalMs));
        await SetConnectionStateAsync(SourceConnectionState.Connected, $"Scheduler Active. {_settings.Points.Count} triggers.");
        // The loop is started but not awaited, so start returns once the state is Connected; the
        // first check happens one period later.
        _timerTask = RunTickLoopAsync(_cts.Token);
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        if (_cts != null)
        {
            // Cancel first so a pending WaitForNextTickAsync ends, then await the loop so no tick
            // is still evaluating when the maps are cleared; errors from the loop are swallowed.
            _cts.Cancel();
            _timer?.Dispose();
            if (_timerTask != null)
            {
                try { await _timerTask.ConfigureAwait(false); } catch { }
            }
            _cts.Dispose();
            _cts = null;
        }
        _lastFiredTimes.Clear();
        _currentValues.Clear();
        await SetConnectionStateAsync(SourceConnectionState.Disabled, "Scheduler Stopped.");
    }

    public void Dispose()
    {
        OnStopAsync(CancellationToken.None).GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }

    protected override Task<SourceCatalogSnapshot?> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        var items = new List<SourceItemDescriptor>();
        foreach (var point in _settings.Points)
        {
            // Mirrors the types TriggerPointAsync publishes: Unix seconds become Int32,
            // milliseconds Int64, and DateTime and CustomString become String.
            var valType = point.PayloadType switch
            {
                SchedulePayloadType.Bool => SourceValueType.Bool,
                SchedulePayloadType.Int32 => SourceValueType.Int32,
                SchedulePayloadType.UnixTimeSeconds => SourceValueType.Int32,
                SchedulePayloadType.UnixTimeMilliseconds => SourceValueType.Int64,
                _ => SourceValueType.String
            };

            items.Add(new SourceItemDescriptor
            {
                Id = point.Id,
                DisplayName = point.Name,
                Path = point.Name,
                Category = "Scheduler",
                Kind = SourceItemKind.Tag,
                Access = SourceItemAccess.ReadWrite,
                ValueType = valType,
                Unit = point.ScheduleType.ToString(),
                IsBrowsable = true,
                IsCached = true,
                SupportsMonitoring = true
            });
        }

        return Task.FromResult<SourceCatalogSnapshot?>(new SourceCatalogSnapshot
        {
            SourceId = SourceId,
            Items = items
        });
    }

    protected override Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.ItemId))
        {
            return Task.FromResult(new SourceWriteResult { Success = false, Error = "ItemId is required for write operation." });
        }

        // Any write to a known point fires it. The written value is not used, and the Id match
        // ignores case.
        var point = _settings.Points.FirstOrDefault(p => string.Equals(p.Id, request.ItemId, StringComparison.OrdinalIgnoreCase));
        if (point == null)
        {
            return Task.FromResult(new SourceWriteResult { Success = false, Error = $"Point '{request.ItemId}' not found." });
        }

        // Success is returned before publishing finishes. The manual fire leaves _lastFiredTimes
        // alone, so the point's schedule is unchanged.
        _ = TriggerPointAsync(point, DateTimeOffset.UtcNow, "Manual Rule Trigger");
        return Task.FromResult(new SourceWriteResult { Success = true });
    }

    protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        return Task.FromResult(new SourceTestResult
        {
            Success = true,
            Detail = $"Scheduler active with {_settings.Points.Count} scheduled points. TimeZone: {_settings.TimeZoneId}"
        });
    }

    private async Task RunTickLoopAsync(CancellationToken ct)
    {
        // Ends on cancellation or when the disposed timer makes WaitForNextTickAsync return false;
        // any other exception is logged and ticking goes on.
        while (!ct.IsCancellationRequested && _timer != null)
        {
            try
            {
                var tick = await _timer.WaitForNextTickAsync(ct).ConfigureAwait(false);
                if (!tick) break;

                var now = DateTimeOffset.UtcNow;
                await EvaluateSchedulesAsync(now).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                _log.Error($"[{SourceName}] Exception in scheduler tick loop: {ex.Message}");
            }
        }
    }

    private async Task EvaluateSchedulesAsync(DateTimeOffset now)
    {
        // Resolved on every tick; an empty, "Local" or unknown id gives the local zone.
        var tzInfo = ScheduleEvaluator.ResolveTimeZone(_settings.TimeZoneId);
        List<SchedulerPointDto> pointsCopy;
        lock (_lockObj)
        {
            // Only the list is copied; the points are the same objects, so disabling one below
            // changes the live settings.
            pointsCopy = _settings.Points.ToList();
        }

        foreach (var point in pointsCopy)
        {
            _lastFiredTimes.TryGetValue(point.Id, out var lastFired);
            // A stored default maps to null, meaning never fired.
            DateTimeOffset? lastFiredOpt = lastFired == default ? null : lastFired;

            if (ScheduleEvaluator.ShouldFire(point, now, lastFiredOpt, tzInfo))
            {
                // Recorded before triggering, so if publishing throws, the point still counts as
                // fired; the exception then leaves this method, and the remaining points wait for
                // the next tick.
                _lastFiredTimes[point.Id] = now;
                await TriggerPointAsync(point, now, "Scheduled Trigger").ConfigureAwait(false);

                if (point.AutoResetOneTime && point.ScheduleType == ScheduleType.OneTime)
                {
                    // Only the in-memory point changes; OnStartAsync rebuilds points from the
                    // definition.
                    point.Enabled = false;
                }
            }
        }
    }

    private async Task TriggerPointAsync(SchedulerPointDto point, DateTimeOffset now, string reason)
    {
        // Every payload type also sets Int64Value and DoubleValue from the fire time. For now =
        // 1700000000 s, most types give Int64Value 1700000000 and DoubleValue 1700000000000, while
        // UnixTimeMilliseconds puts the milliseconds in both.
        var valData = new SourceValueData();
        var unixSec = now.ToUnixTimeSeconds();
        var unixMs = now.ToUnixTimeMilliseconds();
        var isoStr = now.ToString("o");

        switch (point.PayloadType)
        {
            case SchedulePayloadType.Bool:
                valData.ValueType = SourceValueType.Bool;
                valData.BoolValue = true;
                valData.StringValue = "true";
                valData.Int32Value = 1;
                valData.Int64Value = unixSec;
                valData.DoubleValue = unixMs;
                break;

            case SchedulePayloadType.Int32:
                valData.ValueType = SourceValueType.Int32;
                valData.Int32Value = point.CustomIntValue;
                valData.Int64Value = unixSec;
                valData.DoubleValue = unixMs;
                valData.StringValue = point.CustomIntValue.ToString();
                break;

            case SchedulePayloadType.UnixTimeSeconds:
                valData.ValueType = SourceValueType.Int32;
                valData.Int64Value = unixSec;
                valData.Int32Value = (int)unixSec;
                valData.DoubleValue = unixMs;
                valData.StringValue = unixSec.ToString();
                break;

            case SchedulePayloadType.UnixTimeMilliseconds:
                valData.ValueType = SourceValueType.Int64;
                valData.DoubleValue = unixMs;
                valData.Int64Value = unixMs;
                valData.StringValue = unixMs.ToString();
                break;

            case SchedulePayloadType.CustomString:
                valData.ValueType = SourceValueType.String;
                valData.StringValue = point.CustomStringValue;
                valData.Int64Value = unixSec;
                valData.DoubleValue = unixMs;
                break;

            case SchedulePayloadType.DateTime:
            // DateTime and any unlisted payload type emit the ISO 8601 round-trip string.
            default:
                valData.ValueType = SourceValueType.String;
                valData.StringValue = isoStr;
                valData.Int64Value = unixSec;
                valData.DoubleValue = unixMs;
                break;
        }

        var itemVal = new SourceItemValue
        {
            ItemId = point.Id,
            Timestamp = now,
            Value = valData
        };

        _currentValues[point.Id] = itemVal;

        // The partial snapshot holds only this point's value.
        await PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = now,
            FullSnapshot = false,
            Values = new List<SourceItemValue> { itemVal }
        }).ConfigureAwait(false);

        _log.Info($"[{SourceName}] {reason} fired for '{point.Name}' ({point.ScheduleType}). ISO: {isoStr} | Unix: {unixSec}s / {unixMs}ms.");
    }
}
