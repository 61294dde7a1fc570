/*
 * Runs a simulated data source. On start it reads options from the source definition and starts a
 * periodic timer, and a background loop advances a virtual clock by the real elapsed time
 * multiplied by a scale factor. Each enabled tick evaluates the configured points through the math
 * engine, caches the results together with the control values, and publishes them as a partial
 * snapshot. Writes to the Control items toggle generation, change the scale or zero the clock, and
 * refresh requests are answered from the cache. Stop cancels the token, disposes the timer and
 * awaits the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Norrelio.Plugin.SignalGenerator.Contracts;
using ElviZo.Contracts.Sources;
using TalmeDor.Sources;

namespace Norrelio.Plugin.SignalGenerator.Backend;

public class SignalGeneratorSourceAdapter : SourceAdapterBase
{
    /// <summary>
    /// These options are read again from Definition on each start; before the first start, the
    /// constructor's copy is what the test-connection result counts.
    /// </summary>
    private SignalSourceOptions _options;
    private PeriodicTimer? _timer;
    private CancellationTokenSource? _cts;
    private Task? _timerTask;
    private readonly SignalMathEngine _engine = new();

    /// <summary>
    /// Simulated seconds since start or the last reset; at a scale of 2.0, a 100 ms tick adds 0.2.
    /// </summary>
    private double _virtualTimeSeconds;
    /// <summary>
    /// When false, the loop keeps ticking but skips evaluation and publishing.
    /// </summary>
    private bool _isEnabled = true;
    private double _timeScale = 1.0;
    /// <summary>
    /// Counts enabled ticks since start or reset, and is passed to the engine along with virtual
    /// time.
    /// </summary>
    private long _tickCount;
    // Guards the virtual clock and tick count between the loop's step and a reset write.
    private readonly object _clockSync = new();

    /// <summary>
    /// Holds the latest value per item id; the loop and the write handler store values here, and
    /// refresh requests read them.
    /// </summary>
    private readonly ConcurrentDictionary<string, SourceItemValue> _currentValues = new();

    public SignalGeneratorSourceAdapter(SourceDto definition, SourceCapabilities capabilities)
        : base(definition, capabilities)
    {
        // Parsing here lets the test result, the enabled flag and the scale be used before start;
        // a TimeScale of zero or less falls back to 1.0.
        _options = SignalSourceSettingsCodec.Extract(definition);
        _isEnabled = _options.AutoStart;
        _timeScale = _options.TimeScale > 0 ? _options.TimeScale : 1.0;
    }

    protected override async Task OnStartAsync(CancellationToken ct)
    {
        // Reading the options again picks up definition edits made since construction, and the
        // clock and tick count restart at zero on every start.
        _options = SignalSourceSettingsCodec.Extract(Definition);
        _isEnabled = _options.AutoStart;
        _timeScale = _options.TimeScale > 0 ? _options.TimeScale : 1.0;
        _virtualTimeSeconds = 0;
        _tickCount = 0;

        _cts = new CancellationTokenSource();
        // Intervals below 10 ms are raised to 10, so a setting of 0 or -5 ticks every 10 ms.
        var intervalMs = Math.Max(_options.BaseIntervalMs, 10);
        _timer = new PeriodicTimer(TimeSpan.FromMilliseconds(intervalMs));

        await SetConnectionStateAsync(SourceConnectionState.Connected, "Signal Generator Active.");

        // The loop task is not awaited, so start returns at once; it is kept so that stop can
        // await it.
        _timerTask = RunGeneratorLoopAsync(_cts.Token);
    }

    protected override async Task OnStopAsync(CancellationToken ct)
    {
        if (_cts != null)
        {
            // Cancelling ends a pending WaitForNextTickAsync, and disposing the timer makes any
            // later wait return false.
            _cts.Cancel();
            _timer?.Dispose();
            if (_timerTask != null)
            {
                // Exceptions from the loop are swallowed, so a loop failure doesn't keep stop from
                // reporting Stopped.
                try { await _timerTask; } catch { }
            }
            _cts.Dispose();
            _cts = null;
        }

        // When the source was never started, stop only reports the Stopped state.
        await SetConnectionStateAsync(SourceConnectionState.Stopped, "Signal Generator Stopped.");
    }

    protected override Task<SourceTestResult> OnTestConnectionAsync(CancellationToken ct)
    {
        // The test always succeeds and reports the point count from the options last read.
        return Task.FromResult(new SourceTestResult
        {
            Success = true,
            Detail = $"Signal Generator ready with {_options.Points.Count} configured signal point(s).",
            Timestamp = DateTimeOffset.UtcNow,
            Capabilities = Capabilities
        });
    }

    protected override Task<SourceCatalogSnapshot> OnBrowseCatalogAsync(bool forceRefresh, CancellationToken ct)
    {
        // The catalog is rebuilt from the current definition, so it can list points the running
        // loop isn't generating yet; the loop keeps the options it started with.
        var options = SignalSourceSettingsCodec.Extract(Definition);
        var snapshot = BuildEmptyCatalogSnapshot();

        foreach (var p in options.Points)
        {
            snapshot.Items.Add(new SourceItemDescriptor
            {
                Id = p.Id,
                DisplayName = p.DisplayName,
                Path = p.Path,
                Category = "Signals",
                Kind = SourceItemKind.Tag,
                Access = SourceItemAccess.ReadOnly,
                ValueType = p.OutputType,
                IsBrowsable = true,
                IsCached = true,
                SupportsMonitoring = true
            });
        }

        // The control items follow the points: Enabled and TimeScale are read-write and cached,
        // while Reset is a write-only command that isn't monitored.
        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "Control/Enabled",
            DisplayName = "Generator Enabled",
            Path = "Control/Enabled",
            Category = "Control",
            Kind = SourceItemKind.Tag,
            Access = SourceItemAccess.ReadWrite,
            ValueType = SourceValueType.Bool,
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "Control/TimeScale",
            DisplayName = "Time Scale Multiplier",
            Path = "Control/TimeScale",
            Category = "Control",
            Kind = SourceItemKind.Tag,
            Access = SourceItemAccess.ReadWrite,
            ValueType = SourceValueType.Double,
            IsBrowsable = true,
            IsCached = true,
            SupportsMonitoring = true
        });

        snapshot.Items.Add(new SourceItemDescriptor
        {
            Id = "Control/Reset",
            DisplayName = "Reset Generator Clock",
            Path = "Control/Reset",
            Category = "Control",
            Kind = SourceItemKind.Command,
            Access = SourceItemAccess.WriteOnly,
            ValueType = SourceValueType.Bool,
            IsBrowsable = true,
            IsCached = false,
            SupportsMonitoring = false
        });

        return Task.FromResult(snapshot);
    }

    protected override Task<SourceValuesSnapshot> OnRefreshValuesAsync(IReadOnlyCollection<string> itemIds, CancellationToken ct)
    {
        // Values come only from the cache, so no point values are returned before the first
        // enabled tick. A null id list returns every cached item, and ids are compared
        // case-sensitively here, while write ids are matched ignoring case.
        var result = BuildEmptyValuesSnapshot(false);

        foreach (var kvp in _currentValues)
        {
            if (itemIds == null || itemIds.Contains(kvp.Key))
            {
                result.Values.Add(kvp.Value);
            }
        }

        return Task.FromResult(result);
    }

    protected override Task<SourceWriteResult> OnWriteAsync(SourceWriteRequest request, CancellationToken ct)
    {
        var itemId = request.ItemId;
        var val = request.Value;
        string? error = null;

        // Enabled and TimeScale writes take effect on the loop's next tick and are also published
        // at once; a value of the wrong kind produces an error result.
        if (itemId.Equals("Control/Enabled", StringComparison.OrdinalIgnoreCase))
        {
            if (val.BoolValue.HasValue)
            {
                _isEnabled = val.BoolValue.Value;
                PublishControlValue("Control/Enabled", SourceValueData.FromBool(_isEnabled));
            }
            else error = "Control/Enabled takes a bool.";
        }
        else if (itemId.Equals("Control/TimeScale", StringComparison.OrdinalIgnoreCase))
        {
            // Zero and negative scales are refused, matching the rule applied at construction.
            if (val.DoubleValue.HasValue && val.DoubleValue.Value > 0)
            {
                _timeScale = val.DoubleValue.Value;
                PublishControlValue("Control/TimeScale", SourceValueData.FromDouble(_timeScale));
            }
            else error = "Control/TimeScale takes a number greater than 0.";
        }
        else if (itemId.Equals("Control/Reset", StringComparison.OrdinalIgnoreCase))
        {
            // Reset takes any value; it restarts virtual time and the tick count and publishes
            // nothing. The lock keeps the loop's step from overwriting it.
            lock (_clockSync)
            {
                _virtualTimeSeconds = 0;
                _tickCount = 0;
            }
        }
        else error = $"Item '{itemId}' is not writable.";

        if (error != null) return Task.FromResult(new SourceWriteResult { Success = false, Error = error });
        // An applied write reports success and echoes the requested value.
        return Task.FromResult(new SourceWriteResult
        {
            Success = true,
            ReadBackValue = new SourceItemValue { ItemId = itemId, Timestamp = DateTimeOffset.UtcNow, Value = val }
        });
    }

    private async Task RunGeneratorLoopAsync(CancellationToken ct)
    {
        // The loop measures the real time between ticks instead of assuming the interval, so a
        // late tick advances the clock by the actual gap.
        var lastStepTime = DateTime.UtcNow;

        while (!ct.IsCancellationRequested && _timer != null)
        {
            try
            {
                if (!await _timer.WaitForNextTickAsync(ct))
                {
                    break;
                }

                var now = DateTime.UtcNow;
                var realElapsedSec = (now - lastStepTime).TotalSeconds;
                lastStepTime = now;

                // lastStepTime is updated before this check, so time spent disabled is never
                // added; after 5 s disabled, the first enabled tick adds only its own interval.
                if (!_isEnabled)
                {
                    continue;
                }

                lock (_clockSync)
                {
                    _virtualTimeSeconds += realElapsedSec * _timeScale;
                    _tickCount++;
                }

                var changedValues = new List<SourceItemValue>();
                // This copy is taken before any point of this tick is evaluated, so the engine
                // sees the previous tick's values and never those computed earlier in this loop.
                var currentSnapshotDict = GetCurrentSnapshotData();

                foreach (var p in _options.Points)
                {
                    var valData = _engine.EvaluatePoint(p, _virtualTimeSeconds, _tickCount, currentSnapshotDict);
                    var itemVal = new SourceItemValue
                    {
                        ItemId = p.Id,
                        Timestamp = DateTimeOffset.UtcNow,
                        Value = valData
                    };
                    _currentValues[p.Id] = itemVal;
                    changedValues.Add(itemVal);
                }

                // The control values are published on every tick, so monitors see them even
                // without a write.
                var enabledItem = new SourceItemValue
                {
                    ItemId = "Control/Enabled",
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = SourceValueData.FromBool(_isEnabled)
                };
                var timeScaleItem = new SourceItemValue
                {
                    ItemId = "Control/TimeScale",
                    Timestamp = DateTimeOffset.UtcNow,
                    Value = SourceValueData.FromDouble(_timeScale)
                };
                _currentValues["Control/Enabled"] = enabledItem;
                _currentValues["Control/TimeScale"] = timeScaleItem;
                changedValues.Add(enabledItem);
                changedValues.Add(timeScaleItem);

                if (changedValues.Count > 0)
                {
                    await PublishValuesSnapshotAsync(new SourceValuesSnapshot
                    {
                        SourceId = SourceId,
                        Timestamp = DateTimeOffset.UtcNow,
                        FullSnapshot = false,
                        Values = changedValues
                    });
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from stop ends the loop quietly.
                break;
            }
            catch (Exception ex)
            {
                // Any other error marks the source Faulted and the loop moves on to the next tick;
                // the loop itself never sets Connected again.
                await SetConnectionStateAsync(SourceConnectionState.Faulted, "Generator loop error.", ex.Message);
            }
        }
    }

    private Dictionary<string, SourceValueData> GetCurrentSnapshotData()
    {
        // Lookups in this copy ignore case, unlike lookups in the cache it is built from.
        var dict = new Dictionary<string, SourceValueData>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in _currentValues)
        {
            dict[kvp.Key] = kvp.Value.Value;
        }
        return dict;
    }

    private void PublishControlValue(string itemId, SourceValueData val)
    {
        var item = new SourceItemValue
        {
            ItemId = itemId,
            Timestamp = DateTimeOffset.UtcNow,
            Value = val
        };
        _currentValues[itemId] = item;
        // The publish is not awaited, so the write result doesn't wait for it and a failed publish
        // isn't observed here.
        _ = PublishValuesSnapshotAsync(new SourceValuesSnapshot
        {
            SourceId = SourceId,
            Timestamp = DateTimeOffset.UtcNow,
            FullSnapshot = false,
            Values = new List<SourceItemValue> { item }
        });
    }
}
