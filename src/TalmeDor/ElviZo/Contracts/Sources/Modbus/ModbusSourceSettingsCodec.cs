/*
 * Converts between a generic source record, whose Modbus options live in a string-keyed settings
 * dictionary, and a typed editor model. ToEditorModel parses the known keys with fallback
 * defaults, decodes the point list from JSON and carries every other key through as extra
 * settings. ToSourceDto reverses this, starting from those extras and then writing the known keys
 * so they override any copies among them. Both directions share one JSON options instance, so
 * points written by one are read back the same way by the other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElviZo.Contracts.Sources.Modbus
{
    public static class ModbusSourceSettingsCodec
    {
        public const string UnitIdKey = "modbus.unitId";
        public const string ConnectTimeoutMsKey = "modbus.connectTimeoutMs";
        public const string PollIntervalMsKey = "modbus.pollIntervalMs";
        public const string ReconnectIntervalMsKey = "modbus.reconnectIntervalMs";
        public const string HealthCheckIntervalMsKey = "modbus.healthCheckIntervalMs";
        public const string PointsJsonKey = "modbus.pointsJson";

        /// <summary>
        /// Used for both serializing and deserializing points; case-insensitive property matching
        /// lets stored JSON bind even when its property names differ in case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };

        static ModbusSourceSettingsCodec()
        {
            // The converter is registered in the static constructor so it is in place before any
            // method first uses JsonOptions; System.Text.Json rejects changes to options once they
            // have been used. With it, enums are written as their names.
            JsonOptions.Converters.Add(new JsonStringEnumConverter());
        }

        public static ModbusSourceEditorModel ToEditorModel(SourceDto source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));

            // The type check is an exact, case-sensitive string comparison.
            if (source.SourceType != "norrelio.plugin.modbusclient")
                throw new System.InvalidOperationException($"Source '{source.Name}' is not a ModbusTcp source.");

            // With no settings, every known key falls back to its default. Lookups use the
            // comparer of whatever dictionary the source holds, so key case only matters when that
            // dictionary is case-sensitive.
            Dictionary<string, string> settings = source.Settings ?? new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            // A port of zero or below becomes 502. A missing or unparsable value, such as "abc"
            // under the poll-interval key, yields the default, here 1000.
            ModbusSourceEditorModel model = new ModbusSourceEditorModel
            {
                Id = source.Id,
                Name = source.Name,
                Enabled = source.Enabled,
                HostOrUrl = source.HostOrUrl,
                Port = source.Port > 0 ? source.Port : 502,
                Notes = source.Notes,

                UnitId = GetInt(settings, UnitIdKey, 1),
                ConnectTimeoutMs = GetInt(settings, ConnectTimeoutMsKey, 3000),
                PollIntervalMs = GetInt(settings, PollIntervalMsKey, 1000),
                ReconnectIntervalMs = GetInt(settings, ReconnectIntervalMsKey, 5000),
                HealthCheckIntervalMs = GetInt(settings, HealthCheckIntervalMsKey, 5000),
                Points = ReadPoints(settings),
                ExtraSettings = CopyExtraSettings(settings)
            };

            return model;
        }

        public static SourceDto ToSourceDto(ModbusSourceEditorModel model, SourceDto target = null)
        {
            if (model == null) throw new System.ArgumentNullException(nameof(model));

            // A supplied target is modified in place and returned, so any of its fields not
            // assigned below keep their values.
            SourceDto source = target ?? new SourceDto();

            source.Id = model.Id;
            source.Name = model.Name;
            source.SourceType = "norrelio.plugin.modbusclient";
            source.Enabled = model.Enabled;
            source.HostOrUrl = model.HostOrUrl?.Trim() ?? "";
            source.Port = model.Port > 0 ? model.Port : 502;
            source.Notes = model.Notes ?? "";

            // The extras are copied, leaving model.ExtraSettings untouched. Because the known keys
            // are written afterwards into a case-insensitive dictionary, an extra entry such as
            // "MODBUS.UNITID" is replaced by the model's value.
            Dictionary<string, string> settings = model.ExtraSettings == null
                ? new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(model.ExtraSettings, System.StringComparer.OrdinalIgnoreCase);

            settings[UnitIdKey] = model.UnitId.ToString();
            settings[ConnectTimeoutMsKey] = model.ConnectTimeoutMs.ToString();
            settings[PollIntervalMsKey] = model.PollIntervalMs.ToString();
            settings[ReconnectIntervalMsKey] = model.ReconnectIntervalMs.ToString();
            settings[HealthCheckIntervalMsKey] = model.HealthCheckIntervalMs.ToString();
            // A null point list is stored as "[]", which ReadPoints turns back into an empty list.
            settings[PointsJsonKey] = JsonSerializer.Serialize(model.Points ?? new List<ModbusPointDto>(), JsonOptions);

            source.Settings = settings;

            return source;
        }

        public static List<ModbusPointDto> ReadPoints(SourceDto source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));

            return ReadPoints(source.Settings ?? new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase));
        }

        public static List<ModbusPointDto> ReadPoints(IDictionary<string, string> settings)
        {
            // A missing, empty or whitespace value gives an empty list. A stored JSON literal null
            // deserializes to null and is also mapped to an empty list. Malformed JSON makes
            // Deserialize throw a JsonException.
            if (settings.TryGetValue(PointsJsonKey, out string json) && !string.IsNullOrWhiteSpace(json))
            {
                List<ModbusPointDto> points = JsonSerializer.Deserialize<List<ModbusPointDto>>(json, JsonOptions);
                return points ?? new List<ModbusPointDto>();
            }

            return new List<ModbusPointDto>();
        }

        private static int GetInt(IDictionary<string, string> settings, string key, int defaultValue)
        {
            // Text outside the int range, such as "99999999999", fails to parse and returns the
            // default.
            if (settings.TryGetValue(key, out string value) && int.TryParse(value, out int result))
                return result;

            return defaultValue;
        }

        /// <summary>
        /// Keeps only the keys this codec does not manage, matched case-insensitively, and returns
        /// them in a new case-insensitive dictionary.
        /// </summary>
        private static Dictionary<string, string> CopyExtraSettings(IDictionary<string, string> settings)
        {
            return settings
                .Where(kv =>
                    !string.Equals(kv.Key, UnitIdKey, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kv.Key, ConnectTimeoutMsKey, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kv.Key, PollIntervalMsKey, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kv.Key, ReconnectIntervalMsKey, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kv.Key, HealthCheckIntervalMsKey, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(kv.Key, PointsJsonKey, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(
                    k => k.Key,
                    v => v.Value,
                    System.StringComparer.OrdinalIgnoreCase);
        }
    }
}
