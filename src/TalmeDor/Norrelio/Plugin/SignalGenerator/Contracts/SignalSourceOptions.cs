/*
 * Defines the signal point model and the source options, and converts between the options and a
 * source definition's string settings. The points travel as one JSON array under
 * signal.pointsJson, while interval, time scale and auto-start are separate string entries.
 * ApplyTo writes these entries, and Extract reads them back through From, which falls back to
 * defaults for anything missing or unparsable. Point parameters are a loosely typed dictionary
 * read through GetParameter, which handles values that arrive as JsonElement.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ElviZo.Contracts.Sources;
using ElviZo.Utils;

namespace Norrelio.Plugin.SignalGenerator.Contracts;

public class SignalPointDto
{
    /// <summary>
    /// Each new point gets a fresh id of 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string DisplayName { get; set; } = "Signal Point";
    public string Path { get; set; } = "Signals/Point1";
    public SourceValueType OutputType { get; set; } = SourceValueType.Double;
    public GeneratorType GeneratorType { get; set; } = GeneratorType.SineWave;
    public Dictionary<string, object?> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Returns defaultValue when the key is absent, when the value is null, or when any conversion
    /// throws; a JSON number 3 read as double gives 3.0, while a JSON string read as int throws in
    /// GetInt32 and yields the default.
    /// </summary>
    public T GetParameter<T>(string key, T defaultValue)
    {
        if (Parameters.TryGetValue(key, out var val) && val != null)
        {
            try
            {
                if (val is T expected)
                {
                    return expected;
                }

                // Values deserialized into object by System.Text.Json arrive as JsonElement, which
                // Convert.ChangeType can't convert, so the supported types are read directly.
                if (val is JsonElement element)
                {
                    if (typeof(T) == typeof(double)) return (T)(object)element.GetDouble();
                    if (typeof(T) == typeof(int)) return (T)(object)element.GetInt32();
                    if (typeof(T) == typeof(long)) return (T)(object)element.GetInt64();
                    if (typeof(T) == typeof(bool)) return (T)(object)element.GetBoolean();
                    if (typeof(T) == typeof(string)) return (T)(object)element.GetString()!;
                }

                // Handles other boxed types, for example an int 5 stored where a double is
                // requested becomes 5.0.
                return (T)Convert.ChangeType(val, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }
        return defaultValue;
    }

    public void SetParameter<T>(string key, T value)
    {
        // Setting null removes the key, so a later GetParameter returns its default.
        if (value == null)
        {
            Parameters.Remove(key);
        }
        else
        {
            Parameters[key] = value;
        }
    }
}

public sealed class SignalSourceOptions
{
    public int BaseIntervalMs { get; init; } = 100;
    public double TimeScale { get; init; } = 1.0;
    public bool AutoStart { get; init; } = true;
    public IReadOnlyList<SignalPointDto> Points { get; init; } = Array.Empty<SignalPointDto>();

    public static SignalSourceOptions From(SourceDto definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        var settings = definition.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var points = new List<SignalPointDto>();

        // Malformed JSON gives an empty point list instead of failing the whole read, and a JSON
        // null also gives an empty list.
        if (settings.TryGetValue("signal.pointsJson", out var pointsJson) && !string.IsNullOrWhiteSpace(pointsJson))
        {
            try
            {
                points = JsonUtil.FromJson<List<SignalPointDto>>(pointsJson) ?? new List<SignalPointDto>();
            }
            catch
            {
                points = new List<SignalPointDto>();
            }
        }

        return new SignalSourceOptions
        {
            BaseIntervalMs = ReadInt(settings, "signal.baseIntervalMs", 100),
            TimeScale = ReadDouble(settings, "signal.timeScale", 1.0),
            AutoStart = ReadBool(settings, "signal.autoStart", true),
            Points = points
        };
    }

    internal static int ReadInt(Dictionary<string, string> settings, string key, int defaultValue)
    {
        return settings.TryGetValue(key, out var raw) && int.TryParse(raw, out var parsed) ? parsed : defaultValue;
    }

    internal static double ReadDouble(Dictionary<string, string> settings, string key, double defaultValue)
    {
        // Parses with the invariant culture, the same culture ApplyTo uses when writing the value, so
        // a setting reads the same on every machine.
        return settings.TryGetValue(key, out var raw) && double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : defaultValue;
    }

    internal static bool ReadBool(Dictionary<string, string> settings, string key, bool defaultValue)
    {
        // bool.TryParse ignores case, so it accepts the True or False text that ApplyTo writes.
        return settings.TryGetValue(key, out var raw) && bool.TryParse(raw, out var parsed) ? parsed : defaultValue;
    }
}

public static class SignalSourceSettingsCodec
{
    public static void ApplyTo(SourceDto source, SignalSourceOptions options)
    {
        source.Settings ??= new Dictionary<string, string>();
        // Writing overwrites these four keys and leaves any other settings in place.
        source.Settings["signal.baseIntervalMs"] = options.BaseIntervalMs.ToString();
        source.Settings["signal.timeScale"] = options.TimeScale.ToString(System.Globalization.CultureInfo.InvariantCulture);
        source.Settings["signal.autoStart"] = options.AutoStart.ToString();
        // A null Points list is stored as an empty JSON array.
        source.Settings["signal.pointsJson"] = JsonUtil.ToJson(options.Points ?? Array.Empty<SignalPointDto>());
    }

    public static SignalSourceOptions Extract(SourceDto source)
    {
        // Gives the same result as From, including its exception on a null source.
        return SignalSourceOptions.From(source);
    }
}
