/*
 * Builds Modbus source settings from a SourceDto: host and port come from the definition's own
 * fields, the unit id and timing values from string settings keys, and the point list from a JSON
 * string. Missing or unparsable values fall back to the same defaults the property initializers
 * use.
 */
using System;
using System.Collections.Generic;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Modbus;
using ElviZo.Utils;

namespace TalmeDor.Sources.Modbus;

public sealed class ModbusSourceOptions
{
    public string Host { get; init; } = "";
    public int Port { get; init; } = 502;
    public int UnitId { get; init; } = 1;
    public int ConnectTimeoutMs { get; init; } = 3000;
    public int PollIntervalMs { get; init; } = 1000;
    public int ReconnectIntervalMs { get; init; } = 5000;
    public int HealthCheckIntervalMs { get; init; } = 5000;
    public IReadOnlyList<ModbusPointDto> Points { get; init; } = Array.Empty<ModbusPointDto>();

    public static ModbusSourceOptions From(SourceDto definition)
    {
        if (definition == null) throw new ArgumentNullException(nameof(definition));

        // A null Settings map is swapped for an empty one, so every ReadInt call below yields its
        // default.
        var settings = definition.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var points = new List<ModbusPointDto>();
        if (settings.TryGetValue("modbus.pointsJson", out var pointsJson) && !string.IsNullOrWhiteSpace(pointsJson))
        {
            // Malformed JSON or a JSON null leaves an empty point list instead of failing the
            // whole source; the catch swallows any exception.
            try
            {
                points = JsonUtil.FromJson<List<ModbusPointDto>>(pointsJson) ?? new List<ModbusPointDto>();
            }
            catch
            {
                points = new List<ModbusPointDto>();
            }
        }

        return new ModbusSourceOptions
        {
            Host = string.IsNullOrWhiteSpace(definition.HostOrUrl) ? "127.0.0.1" : definition.HostOrUrl,
            Port = definition.Port > 0 ? definition.Port : 502,
            UnitId = ReadInt(settings, "modbus.unitId", 1),
            ConnectTimeoutMs = ReadInt(settings, "modbus.connectTimeoutMs", 3000),
            PollIntervalMs = ReadInt(settings, "modbus.pollIntervalMs", 1000),
            ReconnectIntervalMs = ReadInt(settings, "modbus.reconnectIntervalMs", 5000),
            HealthCheckIntervalMs = ReadInt(settings, "modbus.healthCheckIntervalMs", 5000),
            Points = points
        };
    }

    internal static int ReadInt(Dictionary<string, string> settings, string key, int defaultValue)
    {
        // A missing key or text such as "abc" gives the default, so "modbus.pollIntervalMs" =
        // "abc" yields 1000; "-5" parses and is returned as is.
        return settings.TryGetValue(key, out var raw) && int.TryParse(raw, out var value)
            ? value
            : defaultValue;
    }
}
