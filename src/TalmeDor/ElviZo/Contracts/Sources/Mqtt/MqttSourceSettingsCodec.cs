/*
 * Maps an MQTT source between the typed editor model and the generic SourceDto. Every
 * MQTT-specific setting is stored as a string entry in SourceDto.Settings under an "mqtt." key,
 * and the topic list is stored as one JSON string. ToEditorModel parses each entry, using a
 * default for missing or unparseable values, and moves every unrecognised key into ExtraSettings.
 * ToSourceDto starts from a copy of those extras and writes the known keys over them, so other
 * settings survive a load and save. Keys are matched without regard to case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElviZo.Contracts.Sources.Mqtt;

/// <summary>
/// Converts between MqttSourceEditorModel and SourceDto with the MQTT-specific
/// connection/auth knobs stashed in the generic settings dictionary.
/// Keeps the SourceDto contract generic while still letting the plugin expose
/// proper typed properties in the UI.
/// </summary>
public static class MqttSourceSettingsCodec
{
    public const string AuthModeKey = "mqtt.authMode";
    public const string UsernameKey = "mqtt.username";
    public const string PasswordKey = "mqtt.password";
    public const string UseTlsKey = "mqtt.useTls";
    public const string ClientCertPathKey = "mqtt.clientCertPath";
    public const string ClientCertPwKey = "mqtt.clientCertPassword";
    public const string ClientIdKey = "mqtt.clientId";
    public const string CleanSessionKey = "mqtt.cleanSession";
    public const string KeepAliveSecsKey = "mqtt.keepAliveSecs";
    public const string ConnectTimeoutMsKey = "mqtt.connectTimeoutMs";
    public const string ReconnectIntervalMsKey = "mqtt.reconnectIntervalMs";
    public const string TopicsJsonKey = "mqtt.topicsJson";

    /// <summary>
    /// Decides which entries CopyExtra leaves out. A key constant missing from this set would also
    /// be carried in ExtraSettings.
    /// </summary>
    private static readonly HashSet<string> KnownKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        AuthModeKey, UsernameKey, PasswordKey, UseTlsKey,
        ClientCertPathKey, ClientCertPwKey, ClientIdKey, CleanSessionKey,
        KeepAliveSecsKey, ConnectTimeoutMsKey, ReconnectIntervalMsKey, TopicsJsonKey,
    };

    /// <summary>
    /// One shared options instance is used for all topic JSON; the enum converter stores
    /// SourceValueType by name rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = BuildJsonOptions();

    private static JsonSerializerOptions BuildJsonOptions()
    {
        var opts = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
        };
        opts.Converters.Add(new JsonStringEnumConverter());
        return opts;
    }

    public static MqttSourceEditorModel ToEditorModel(SourceDto source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // A null Settings reads as empty, so every field takes its default.
        var s = source.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Host and port fall back to localhost and 1883; a stored Port of 0 or less becomes 1883,
        // the same rule ToSourceDto applies.
        return new MqttSourceEditorModel
        {
            Id = source.Id,
            Name = source.Name,
            Enabled = source.Enabled,
            BrokerHost = source.HostOrUrl ?? "localhost",
            Port = source.Port > 0 ? source.Port : 1883,
            Notes = source.Notes ?? "",

            AuthMode = GetEnum(s, AuthModeKey, MqttAuthMode.Anonymous),
            Username = GetString(s, UsernameKey),
            Password = GetString(s, PasswordKey),
            UseTls = GetBool(s, UseTlsKey, false),
            ClientCertPath = GetString(s, ClientCertPathKey),
            ClientCertPassword = GetString(s, ClientCertPwKey),

            ClientId = GetString(s, ClientIdKey),
            CleanSession = GetBool(s, CleanSessionKey, true),
            KeepAliveSeconds = GetInt(s, KeepAliveSecsKey, 60),
            ConnectTimeoutMs = GetInt(s, ConnectTimeoutMsKey, 5000),
            ReconnectIntervalMs = GetInt(s, ReconnectIntervalMsKey, 5000),

            Topics = ReadTopics(s),
            ExtraSettings = CopyExtra(s),
        };
    }

    /// <summary>
    /// With a target, this fills and returns that same instance and replaces its Settings
    /// dictionary entirely; without one, it builds a new SourceDto.
    /// </summary>
    public static SourceDto ToSourceDto(MqttSourceEditorModel model, SourceDto? target = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        var dto = target ?? new SourceDto();
        dto.Id = model.Id;
        dto.Name = model.Name;
        dto.SourceType = "norrelio.plugin.mqtt";
        dto.Enabled = model.Enabled;
        dto.HostOrUrl = (model.BrokerHost ?? "localhost").Trim();
        dto.Port = model.Port > 0 ? model.Port : 1883;
        dto.Notes = model.Notes ?? "";

        // Copies ExtraSettings rather than writing into it, so the model's dictionary is left
        // unchanged. The known keys written next override any extra entry with the same key in any
        // casing.
        var s = model.ExtraSettings == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(model.ExtraSettings, StringComparer.OrdinalIgnoreCase);

        s[AuthModeKey] = model.AuthMode.ToString();
        // bool.ToString gives "True" or "False", which GetBool parses back.
        s[UseTlsKey] = model.UseTls.ToString();
        s[UsernameKey] = model.Username ?? "";
        s[PasswordKey] = model.Password ?? "";
        s[ClientCertPathKey] = model.ClientCertPath ?? "";
        s[ClientCertPwKey] = model.ClientCertPassword ?? "";

        s[ClientIdKey] = model.ClientId ?? "";
        s[CleanSessionKey] = model.CleanSession.ToString();
        s[KeepAliveSecsKey] = model.KeepAliveSeconds.ToString();
        s[ConnectTimeoutMsKey] = model.ConnectTimeoutMs.ToString();
        s[ReconnectIntervalMsKey] = model.ReconnectIntervalMs.ToString();

        // A null Topics list is stored as an empty JSON array.
        s[TopicsJsonKey] = JsonSerializer.Serialize(model.Topics ?? [], JsonOptions);

        dto.Settings = s;
        return dto;
    }

    public static List<MqttTopicDto> ReadTopics(SourceDto source)
    {
        ArgumentNullException.ThrowIfNull(source);
        var s = source.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return ReadTopics(s);
    }

    public static List<MqttTopicDto> ReadTopics(IDictionary<string, string> settings)
    {
        // Missing, blank or unparseable JSON, and JSON null, all yield an empty list instead of an
        // exception.
        if (settings.TryGetValue(TopicsJsonKey, out var json) && !string.IsNullOrWhiteSpace(json))
        {
            try { return JsonSerializer.Deserialize<List<MqttTopicDto>>(json, JsonOptions) ?? []; }
            catch { /* fall through */ }
        }
        return [];
    }

    /// <summary>
    /// Absent or non-numeric values give the default: for example, "abc" under the keep-alive key
    /// gives 60. Parsed values are not range-checked.
    /// </summary>
    private static int GetInt(IDictionary<string, string> s, string key, int def) =>
        s.TryGetValue(key, out var v) && int.TryParse(v, out var i) ? i : def;

    private static bool GetBool(IDictionary<string, string> s, string key, bool def) =>
        s.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : def;

    private static string GetString(IDictionary<string, string> s, string key) =>
        s.TryGetValue(key, out var v) ? v : "";

    /// <summary>
    /// Names match in any case, and Enum.TryParse also accepts numeric strings; anything else gives
    /// the default.
    /// </summary>
    private static T GetEnum<T>(IDictionary<string, string> s, string key, T def)
        where T : struct, Enum =>
        s.TryGetValue(key, out var v) && Enum.TryParse<T>(v, ignoreCase: true, out var e) ? e : def;

    /// <summary>
    /// Keeps only keys not in KnownKeys, in a new case-insensitive dictionary.
    /// </summary>
    private static Dictionary<string, string> CopyExtra(IDictionary<string, string> s) =>
        s.Where(kv => !KnownKeys.Contains(kv.Key))
         .ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
}
