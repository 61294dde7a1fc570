/*
 * Produces one synthetic value per call for a configured signal point, from the elapsed timeline
 * seconds, the tick count and an optional snapshot of other values. EvaluatePoint picks an
 * evaluator by generator type; each evaluator reads its parameters with defaults and returns a
 * double, bool, int or string, which is then converted to the point's output type. Most generators
 * are pure functions of time. Random walk and anomaly spike keep per-point state between calls,
 * keyed by point Id. The noise, walk, spike and template generators all draw from one shared
 * Random.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using ElviZo.Contracts.Sources;
using Norrelio.Plugin.SignalGenerator.Contracts;

namespace Norrelio.Plugin.SignalGenerator.Backend
{
    /// <summary>
    /// Mathematical core engine for real-time synthetic signals.
    /// Computes Input Values based on the flow tick timeline.
    /// </summary>
    public class SignalMathEngine
    {
        /// <summary>
        /// Shared by every random generator and by the Gaussian helper, so the values one point
        /// gets depend on how many draws other points made before it.
        /// </summary>
        private readonly Random _rand = new();
        /// <summary>
        /// Keyed by point Id; an entry is created on first evaluation and is not removed here, so
        /// two points with the same Id share walk and spike state.
        /// </summary>
        private readonly ConcurrentDictionary<string, PointState> _pointStates = new();

        /// <summary>
        /// Memory a point keeps between calls: the random walk's current value and the anomaly
        /// spike's end time.
        /// </summary>
        private class PointState
        {
            public double CurrentRandomWalkValue { get; set; }
            public bool IsWalkInitialized { get; set; }
            /// <summary>
            /// On the same seconds timeline as the time passed to EvaluatePoint.
            /// </summary>
            public double AnomalyEndTimeSeconds { get; set; }
            public bool IsInAnomaly { get; set; }
        }

        /// <summary>
        /// Shape of one entry in the StatesJson parameter, read with default System.Text.Json
        /// options, so property names must match case exactly.
        /// </summary>
        private class SimulatedState
        {
            public int Id { get; set; }
            public string Name { get; set; } = "";
            public string Value { get; set; } = "";
            /// <summary>
            /// Dwell times below 100 ms are counted as 100 ms when the cycle is built.
            /// </summary>
            public int DwellTimeMs { get; set; }
        }

        /// <summary>
        /// timeSeconds drives the periodic generators, tickCount is used only by the JSON template,
        /// and the snapshot only fills template placeholders; state is fetched or created for every
        /// point, even when its generator does not use it.
        /// </summary>
        public SourceValueData EvaluatePoint(SignalPointDto point, double timeSeconds, long tickCount, IReadOnlyDictionary<string, SourceValueData>? currentSnapshot = null)
        {
            var state = _pointStates.GetOrAdd(point.Id, _ => new PointState());

            // A generator type with no branch yields 0.0.
            object result = point.GeneratorType switch
            {
                GeneratorType.SineWave => EvaluateSineWave(point, timeSeconds),
                GeneratorType.SquareWave => EvaluateSquareWave(point, timeSeconds),
                GeneratorType.TriangleWave => EvaluateTriangleWave(point, timeSeconds, false),
                GeneratorType.SawtoothWave => EvaluateTriangleWave(point, timeSeconds, true),
                GeneratorType.StepWave => EvaluateStepWave(point, timeSeconds),
                GeneratorType.TrapezoidalProfile => EvaluateTrapezoidalProfile(point, timeSeconds),
                GeneratorType.WhiteNoise => EvaluateWhiteNoise(point),
                GeneratorType.RandomWalk => EvaluateRandomWalk(point, state),
                GeneratorType.HeartbeatPulse => EvaluateHeartbeatPulse(point, timeSeconds),
                GeneratorType.AnomalySpike => EvaluateAnomalySpike(point, timeSeconds, state),
                GeneratorType.StateMachine => EvaluateStateMachine(point, timeSeconds),
                GeneratorType.SequencePlayer => EvaluateSequencePlayer(point, timeSeconds),
                GeneratorType.JsonTemplate => EvaluateJsonTemplate(point, timeSeconds, tickCount, currentSnapshot),
                _ => 0.0
            };

            return ConvertToSourceValueData(result, point.OutputType);
        }

        private double EvaluateSineWave(SignalPointDto point, double t)
        {
            var amp = point.GetParameter("Amplitude", 10.0);
            var freq = point.GetParameter("FrequencyHz", 0.1);
            var offset = point.GetParameter("Offset", 20.0);
            var phaseDeg = point.GetParameter("PhaseDegrees", 0.0);
            var noise = point.GetParameter("NoiseLevel", 0.0);

            // Example: amplitude 10, 0.1 Hz, offset 20, phase 0, t = 2.5 s gives sin(π/2) = 1, so
            // 30.
            var phaseRad = phaseDeg * Math.PI / 180.0;
            var val = amp * Math.Sin(2.0 * Math.PI * freq * t + phaseRad) + offset;

            if (noise > 0)
            {
                // Noise is added after the sine, so with noise on, output can go past offset ±
                // amplitude.
                val += GenerateGaussianNoise(0, noise);
            }

            return val;
        }

        private object EvaluateSquareWave(SignalPointDto point, double t)
        {
            var high = point.GetParameter("HighValue", 1.0);
            var low = point.GetParameter("LowValue", 0.0);
            var freq = point.GetParameter("FrequencyHz", 0.5);
            var dutyCyclePct = point.GetParameter("DutyCyclePct", 50.0);
            var phaseDeg = point.GetParameter("PhaseDegrees", 0.0);

            // Non-positive frequency becomes 0.001 Hz, a 1000 s period, so the division below
            // never sees zero.
            if (freq <= 0) freq = 0.001;
            double period = 1.0 / freq;
            // Phase is turned into a time shift: 90° at 0.5 Hz (2 s period) shifts by 0.5 s.
            double phaseOffset = (phaseDeg / 360.0) * period;

            double effectiveT = (t + phaseOffset) % period;
            // C# % keeps the sign of the dividend, so a negative time is wrapped back into [0,
            // period).
            if (effectiveT < 0) effectiveT += period;

            // Duty cycle is clamped to 1–99% so every period has both a high and a low part; at
            // 0.5 Hz and 50% the signal is high for the first 1 s of each 2 s.
            double dutyTime = period * Math.Clamp(dutyCyclePct / 100.0, 0.01, 0.99);
            bool isHigh = effectiveT < dutyTime;

            // Boolean output returns the on/off state itself and ignores HighValue and LowValue.
            if (point.OutputType == SourceValueType.Boolean)
            {
                return isHigh;
            }

            return isHigh ? high : low;
        }

        private double EvaluateTriangleWave(SignalPointDto point, double t, bool isSawtooth)
        {
            var min = point.GetParameter("MinValue", 0.0);
            var max = point.GetParameter("MaxValue", 100.0);
            var freq = point.GetParameter("FrequencyHz", 0.1);
            // Sawtooth forces symmetry to 100%, which lands in the pure ramp-up branch.
            var symmetryPct = isSawtooth ? 100.0 : point.GetParameter("SymmetryPct", 50.0);

            if (freq <= 0) freq = 0.001;
            double period = 1.0 / freq;
            // Position within the current period, in [0, 1).
            double phase = (t % period) / period;
            if (phase < 0) phase += 1.0;

            // Symmetry at or near 0 or 1 is handled on its own so the rising or falling formula
            // never divides by a value near zero.
            double sym = Math.Clamp(symmetryPct / 100.0, 0.0, 1.0);
            double normalized;
            if (sym <= 0.001)
            {
                // Pure ramp down
                normalized = 1.0 - phase;
            }
            else if (sym >= 0.999)
            {
                // Pure ramp up (sawtooth)
                normalized = phase;
            }
            else
            {
                if (phase < sym)
                {
                    normalized = phase / sym; // Rising part
                }
                else
                {
                    // Example: symmetry 0.5, phase 0.75 gives 0.25 / 0.5 = 0.5, which is 50 for
                    // the range 0–100.
                    normalized = (1.0 - phase) / (1.0 - sym); // Falling part
                }
            }

            // Maps 0..1 onto MinValue..MaxValue; if MaxValue is below MinValue the wave comes out
            // inverted.
            return min + (max - min) * normalized;
        }

        private double EvaluateStepWave(SignalPointDto point, double t)
        {
            var startValue = point.GetParameter("StartValue", 0.0);
            var stepDelta = point.GetParameter("StepDelta", 5.0);
            var stepsCount = point.GetParameter("StepsCount", 5);
            var stepDurationMs = point.GetParameter("StepDurationMs", 1000);
            var resetMode = point.GetParameter("ResetMode", "ResetToStart");

            // At least two steps, so the Bounce cycle below is never zero.
            if (stepsCount <= 1) stepsCount = 2;
            if (stepDurationMs < 10) stepDurationMs = 10;

            // The cast truncates toward zero.
            long elapsedMs = (long)(t * 1000.0);
            long stepNum = elapsedMs / stepDurationMs;

            long currentStepIdx;
            if (resetMode.Equals("Bounce", StringComparison.OrdinalIgnoreCase))
            {
                // Bounce walks up and back down: with 5 steps the cycle is 8 and step numbers 0..7
                // give indexes 0,1,2,3,4,3,2,1.
                long cycle = (stepsCount - 1) * 2;
                long val = stepNum % cycle;
                currentStepIdx = val < stepsCount ? val : cycle - val;
            }
            else if (resetMode.Equals("HoldMax", StringComparison.OrdinalIgnoreCase))
            {
                currentStepIdx = Math.Min(stepNum, stepsCount - 1);
            }
            else // ResetToStart
            {
                // Any ResetMode other than Bounce or HoldMax is treated as ResetToStart.
                currentStepIdx = stepNum % stepsCount;
            }

            // Example: StartValue 0, StepDelta 5, index 3 gives 15.
            return startValue + (currentStepIdx * stepDelta);
        }

        private double EvaluateTrapezoidalProfile(SignalPointDto point, double t)
        {
            var idle = point.GetParameter("IdleValue", 0.0);
            var target = point.GetParameter("TargetValue", 100.0);
            var rampUpMs = point.GetParameter("RampUpMs", 2000);
            var holdMs = point.GetParameter("HoldMs", 5000);
            var rampDownMs = point.GetParameter("RampDownMs", 2000);
            var restMs = point.GetParameter("RestMs", 3000);

            // With the defaults the cycle is 2000 + 5000 + 2000 + 3000 = 12000 ms; a non-positive
            // total falls back to 1000 ms.
            long totalCycleMs = rampUpMs + holdMs + rampDownMs + restMs;
            if (totalCycleMs <= 0) totalCycleMs = 1000;

            // Example: t = 10.5 s gives 10500 ms; after the ramp up 8500, after the hold 3500,
            // which is past the 2000 ms ramp down, so the rest value is returned.
            double tMs = (t * 1000.0) % totalCycleMs;

            if (tMs < rampUpMs)
            {
                // Example: t = 1 s with the defaults gives 1000 / 2000 = 0.5, so 50.
                double factor = tMs / rampUpMs;
                return idle + (target - idle) * factor;
            }
            // Each phase's length is subtracted so the next test is measured from that phase's
            // start.
            tMs -= rampUpMs;

            if (tMs < holdMs)
            {
                return target;
            }
            tMs -= holdMs;

            if (tMs < rampDownMs)
            {
                double factor = tMs / rampDownMs;
                return target - (target - idle) * factor;
            }

            // The rest phase returns the idle value.
            return idle;
        }

        private double EvaluateWhiteNoise(SignalPointDto point)
        {
            var distribution = point.GetParameter("Distribution", "Gaussian");
            var mean = point.GetParameter("Mean", 50.0);
            var stdDev = point.GetParameter("StdDev", 5.0);
            var minVal = point.GetParameter("MinValue", 0.0);
            var maxVal = point.GetParameter("MaxValue", 100.0);

            double val;
            // Any distribution name other than Uniform is treated as Gaussian.
            if (distribution.Equals("Uniform", StringComparison.OrdinalIgnoreCase))
            {
                // Uniform ignores Mean and StdDev and draws from [MinValue, MaxValue) without
                // clamping.
                val = minVal + _rand.NextDouble() * (maxVal - minVal);
            }
            else // Gaussian
            {
                val = mean + GenerateGaussianNoise(0, stdDev);
                // MinValue must not be greater than MaxValue, since Math.Clamp throws in that
                // case.
                val = Math.Clamp(val, minVal, maxVal);
            }

            return val;
        }

        private double EvaluateRandomWalk(SignalPointDto point, PointState state)
        {
            var initialValue = point.GetParameter("InitialValue", 25.0);
            var maxStepDelta = point.GetParameter("MaxStepDelta", 0.5);
            var driftFactor = point.GetParameter("DriftFactor", 0.0);
            var minVal = point.GetParameter("MinValue", 0.0);
            var maxVal = point.GetParameter("MaxValue", 100.0);

            // The first call seeds the walk with InitialValue; changing InitialValue later has no
            // effect while this point's state exists.
            if (!state.IsWalkInitialized)
            {
                state.CurrentRandomWalkValue = initialValue;
                state.IsWalkInitialized = true;
            }

            // The step is uniform in [-MaxStepDelta, +MaxStepDelta) plus a constant drift; for
            // example, a draw of 0.75 with delta 0.5 gives +0.25, moving 25 to 25.25.
            double step = ((_rand.NextDouble() * 2.0) - 1.0) * maxStepDelta + driftFactor;
            // With a positive drift the walk tends to pile up at MaxValue, and with a negative
            // drift at MinValue.
            state.CurrentRandomWalkValue = Math.Clamp(state.CurrentRandomWalkValue + step, minVal, maxVal);

            // The walk advances one step per call, not per elapsed time, so its speed depends on
            // how often the point is evaluated.
            return state.CurrentRandomWalkValue;
        }

        private object EvaluateHeartbeatPulse(SignalPointDto point, double t)
        {
            var intervalMs = point.GetParameter("IntervalMs", 1000);
            var pulseWidthMs = point.GetParameter("PulseWidthMs", 100);
            var emitAsTrigger = point.GetParameter("EmitAsTrigger", false);

            // Intervals under 10 ms are raised to 10 ms; pulse width is not limited, so a width at
            // or above the interval keeps the pulse on all the time.
            if (intervalMs < 10) intervalMs = 10;
            // Example: interval 1000, width 100, t = 2.05 s gives 50 ms into the interval, so the
            // pulse is active.
            double tMs = (t * 1000.0) % intervalMs;
            bool isPulseActive = tMs < pulseWidthMs;

            // As a trigger the bool is returned whatever the output type; the later conversion
            // turns it into 1 or 0 for numeric outputs.
            if (emitAsTrigger)
            {
                return isPulseActive;
            }

            if (point.OutputType == SourceValueType.Boolean)
            {
                return isPulseActive;
            }

            return isPulseActive ? 1.0 : 0.0;
        }

        private double EvaluateAnomalySpike(SignalPointDto point, double t, PointState state)
        {
            var baseline = point.GetParameter("BaselineValue", 22.0);
            var spikeProb = point.GetParameter("SpikeProbabilityPct", 5.0);
            var spikeMag = point.GetParameter("SpikeMagnitude", 50.0);
            var spikeDurMs = point.GetParameter("SpikeDurationMs", 500);

            // While a spike lasts, the raised value is returned without a new roll; once t reaches
            // the end time the code falls through and rolls again on the same call.
            if (state.IsInAnomaly)
            {
                if (t >= state.AnomalyEndTimeSeconds)
                {
                    state.IsInAnomaly = false;
                }
                else
                {
                    return baseline + spikeMag;
                }
            }

            // The chance applies per call, not per second: at 5%, about one call in 20 starts a
            // spike.
            if ((_rand.NextDouble() * 100.0) < spikeProb)
            {
                state.IsInAnomaly = true;
                // The end time is counted from the tick that started the spike, so a spike covers
                // SpikeDurationMs of the timeline however often the point is evaluated.
                state.AnomalyEndTimeSeconds = t + (spikeDurMs / 1000.0);
                return baseline + spikeMag;
            }

            return baseline;
        }

        private object EvaluateStateMachine(SignalPointDto point, double t)
        {
            // StatesJson is parsed again on every call; a parse error is swallowed and leaves the
            // list empty.
            var statesJson = point.GetParameter("StatesJson", "");
            var states = new List<SimulatedState>();

            if (!string.IsNullOrWhiteSpace(statesJson))
            {
                try
                {
                    states = System.Text.Json.JsonSerializer.Deserialize<List<SimulatedState>>(statesJson) ?? new List<SimulatedState>();
                }
                catch { }
            }

            // With no usable states, a default four-state cycle of 3 + 2 + 10 + 4 = 19 s is used.
            if (states.Count == 0)
            {
                states = new List<SimulatedState>
                {
                    new SimulatedState { Id = 0, Name = "Stopped", Value = "0", DwellTimeMs = 3000 },
                    new SimulatedState { Id = 1, Name = "Starting", Value = "1", DwellTimeMs = 2000 },
                    new SimulatedState { Id = 2, Name = "Running", Value = "2", DwellTimeMs = 10000 },
                    new SimulatedState { Id = 3, Name = "Fault", Value = "3", DwellTimeMs = 4000 }
                };
            }

            long totalMs = 0;
            // Each state counts for at least 100 ms, so any non-empty list has a positive total.
            foreach (var s in states) totalMs += Math.Max(s.DwellTimeMs, 100);
            if (totalMs <= 0) totalMs = 1000;

            long simulatedTickMs = (long)(t * 1000.0);
            // Example with the defaults: t = 6 s gives 6000 ms; Stopped ends at 3000 and Starting
            // at 5000, and Running covers up to 15000, so Running is active.
            long tMs = simulatedTickMs % totalMs;

            long elapsed = 0;
            SimulatedState? active = null;

            foreach (var s in states)
            {
                elapsed += Math.Max(s.DwellTimeMs, 100);
                if (tMs < elapsed)
                {
                    active = s;
                    break;
                }
            }

            // If no state's cumulative window contains tMs, the last state is used: its name for
            // String output, otherwise its Id.
            if (active == null)
            {
                var last = states[^1];
                if (point.OutputType == SourceValueType.String) return last.Name;
                return last.Id;
            }

            // Return formatted properly based on target type; a Boolean output is the state's Id,
            // so the first state (Id 0) reads false and the others true.
            if (point.OutputType == SourceValueType.Int32 || point.OutputType == SourceValueType.Int64 || point.OutputType == SourceValueType.Boolean)
            {
                return active.Id;
            }
            else if (point.OutputType == SourceValueType.Float64)
            {
                return (double)active.Id;
            }

            // String, JSON and any other output types get the state name.
            return active.Name;
        }

        private object EvaluateSequencePlayer(SignalPointDto point, double t)
        {
            var rawData = point.GetParameter("RawSequenceData", "10,20,50,80,30");
            var sampleIntervalMs = point.GetParameter("SampleIntervalMs", 1000);
            var playMode = point.GetParameter("PlayMode", "Loop");
            var interpolation = point.GetParameter("Interpolation", "Step");

            // Empty and blank entries are dropped, so "10,,20" holds two samples.
            string[] rawPoints = rawData.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (rawPoints.Length == 0) return 0.0;

            if (sampleIntervalMs < 10) sampleIntervalMs = 10;
            long tickMs = (long)(t * 1000.0);
            // Example: a 1000 ms interval at t = 3.4 s gives step 3.
            long stepNum = tickMs / sampleIntervalMs;

            long IndexAt(long step)
            {
                if (playMode.Equals("PingPong", StringComparison.OrdinalIgnoreCase))
                {
                    // PingPong with 5 samples has a cycle of 8, playing indexes 0,1,2,3,4,3,2,1; a
                    // single sample gives cycle 0, raised to 1, so index 0 always.
                    long cycle = (rawPoints.Length - 1) * 2;
                    if (cycle <= 0) cycle = 1;
                    long val = step % cycle;
                    return val < rawPoints.Length ? val : cycle - val;
                }
                else if (playMode.Equals("OneShot", StringComparison.OrdinalIgnoreCase))
                {
                    // OneShot stops at the last sample and stays there.
                    return Math.Min(step, rawPoints.Length - 1);
                }
                else // Loop
                {
                    return step % rawPoints.Length;
                }
            }
            long currentIdx = IndexAt(stepNum);

            var rawStr = rawPoints[currentIdx];

            // Linear blending needs both the current and the next sample to parse as numbers;
            // otherwise the code falls through to the step value.
            if (interpolation.Equals("Linear", StringComparison.OrdinalIgnoreCase) && double.TryParse(rawStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double currentValue))
            {
                // The next sample follows the same play mode: Loop wraps to the first sample,
                // OneShot holds the last, PingPong turns back.
                long nextIdx = IndexAt(stepNum + 1);
                if (double.TryParse(rawPoints[nextIdx], NumberStyles.Any, CultureInfo.InvariantCulture, out double nextValue))
                {
                    // Example: samples 10 then 20, interval 1000 ms, t = 0.25 s gives fraction
                    // 0.25, so 12.5.
                    double fraction = (t * 1000.0 % sampleIntervalMs) / sampleIntervalMs;
                    return currentValue + ((nextValue - currentValue) * fraction);
                }
            }

            if (double.TryParse(rawStr, NumberStyles.Any, CultureInfo.InvariantCulture, out double curVal))
            {
                return curVal;
            }

            // A non-numeric sample is returned as its text.
            return rawStr;
        }

        private string EvaluateJsonTemplate(SignalPointDto point, double t, long tickCount, IReadOnlyDictionary<string, SourceValueData>? snapshot)
        {
            // The default template uses TimeIso and RandomDouble; the timeline time t is not used
            // here.
            var template = point.GetParameter("TemplateText", "{\"deviceId\": \"SIM-01\", \"timestamp\": \"{TimeIso}\", \"value\": {RandomDouble}}");
            string result = template;

            // Built-in placeholders are replaced first, so a snapshot key named TimeIso, Tick or
            // RandomDouble never finds its placeholder; TimeIso is the wall-clock UTC time in
            // round-trip format.
            result = result.Replace("{TimeIso}", DateTimeOffset.UtcNow.ToString("o"));
            result = result.Replace("{Tick}", tickCount.ToString());
            // A number in [0, 100) rounded to two decimals and written with a '.' decimal point.
            result = result.Replace("{RandomDouble}", Math.Round(_rand.NextDouble() * 100.0, 2).ToString(CultureInfo.InvariantCulture));

            if (snapshot != null)
            {
                // Every snapshot key can be used as a {Key} placeholder. Values are inserted as
                // plain text in the invariant culture without JSON quoting, and a missing value
                // becomes "null".
                foreach (var kvp in snapshot)
                {
                    string placeholder = "{" + kvp.Key + "}";
                    if (result.Contains(placeholder))
                    {
                        string replacement = kvp.Value?.ToObject() is { } value ? Convert.ToString(value, CultureInfo.InvariantCulture)! : "null";
                        result = result.Replace(placeholder, replacement);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Box–Muller transform: two uniform draws make one standard normal value, which is then
        /// scaled and shifted; with stdDev 5, about 95% of the results fall within ±10 of the mean.
        /// </summary>
        private double GenerateGaussianNoise(double mean, double stdDev)
        {
            // Taking 1 − NextDouble gives a value in (0, 1], so the logarithm below never sees
            // zero.
            double u1 = 1.0 - _rand.NextDouble();
            double u2 = 1.0 - _rand.NextDouble();
            double stdNormal = Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Sin(2.0 * Math.PI * u2);
            return mean + (stdDev * stdNormal);
        }

        /// <summary>
        /// A value that is already SourceValueData passes through; otherwise Convert turns it into
        /// the target type. DateTimeOffset output ignores the value and stamps the current UTC
        /// time, and JSON output falls back to "{}" when the value is null.
        /// </summary>
        private SourceValueData ConvertToSourceValueData(object? value, SourceValueType targetType)
        {
            if (value is SourceValueData svd) return svd;

            return targetType switch
            {
                SourceValueType.Boolean => SourceValueData.FromBool(Convert.ToBoolean(value)),
                SourceValueType.Int32 => SourceValueData.FromInt32(Convert.ToInt32(value)),
                SourceValueType.Int64 => SourceValueData.FromInt64(Convert.ToInt64(value)),
                SourceValueType.Float64 => SourceValueData.FromDouble(Convert.ToDouble(value)),
                SourceValueType.String => SourceValueData.FromString(value?.ToString()),
                SourceValueType.JsonValue => SourceValueData.FromJson(value?.ToString() ?? "{}"),
                SourceValueType.DateTimeOffset => SourceValueData.FromDateTimeOffset(DateTimeOffset.UtcNow),
                _ => SourceValueData.FromString(value?.ToString())
            };
        }
    }
}
