/*
 * Turns a source definition's string settings into typed MQTT connection options. From takes the
 * host and port from the definition itself and every other option from "mqtt."-prefixed keys in
 * Settings. The helper getters never throw and fall back to a default when a key is missing or its
 * value does not parse. Topics arrive as a JSON array stored under a single setting.
 */
using System;
using System.Collections.Generic;
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Mqtt;
using ElviZo.Utils;

namespace TalmeDor.Sources.Mqtt;

public sealed class MqttSourceOptions
{
    public string      BrokerHost              { get; init; } = "localhost";
    public int         Port                    { get; init; } = 1883;
    public bool        UseTls                  { get; init; } = false;
    public MqttAuthMode AuthMode               { get; init; } = MqttAuthMode.Anonymous;
    public string      Username                { get; init; } = "";
    public string      Password                { get; init; } = "";
    public string      ClientCertPath          { get; init; } = "";
    public string      ClientCertPassword      { get; init; } = "";
    public string      ClientId                { get; init; } = "";
    public bool        CleanSession            { get; init; } = true;
    public int         KeepAliveSeconds        { get; init; } = 60;
    public int         ConnectTimeoutMs        { get; init; } = 5000;
    public int         ReconnectIntervalMs     { get; init; } = 5000;
    public IReadOnlyList<MqttTopicDto> Topics  { get; init; } = Array.Empty<MqttTopicDto>();

    public static MqttSourceOptions From(SourceDto definition)
    {
        if (definition is null) throw new ArgumentNullException(nameof(definition));

        // A null Settings is replaced by an empty dictionary, so every getter below returns its
        // default. A supplied dictionary keeps its own key comparer, so key case only matters when
        // that comparer is case-sensitive.
        var s = definition.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Deserialize Topics from JSON setting
        var topics = new List<MqttTopicDto>();
        if (s.TryGetValue("mqtt.topicsJson", out var topicsJson) && !string.IsNullOrWhiteSpace(topicsJson))
        {
            // Malformed JSON is swallowed and leaves Topics empty instead of failing the whole
            // conversion.
            try { topics = JsonUtil.FromJson<List<MqttTopicDto>>(topicsJson); }
            catch { topics = new List<MqttTopicDto>(); }
        }

        // TLS is read first because it decides the fallback port: a Port of 0 or less gives 8883
        // with TLS and 1883 without.
        var useTls = GetBool(s, "mqtt.useTls", false);
        return new MqttSourceOptions
        {
            BrokerHost          = definition.HostOrUrl ?? "localhost",
            Port                = definition.Port > 0 ? definition.Port : (useTls ? 8883 : 1883),
            UseTls              = useTls,
            AuthMode            = GetEnum(s, "mqtt.authMode", MqttAuthMode.Anonymous),
            Username            = GetStr(s, "mqtt.username"),
            Password            = GetStr(s, "mqtt.password"),
            ClientCertPath      = GetStr(s, "mqtt.clientCertPath"),
            ClientCertPassword  = GetStr(s, "mqtt.clientCertPassword"),
            ClientId            = GetStr(s, "mqtt.clientId"),
            CleanSession        = GetBool(s, "mqtt.cleanSession", true),
            KeepAliveSeconds    = GetInt(s, "mqtt.keepAliveSecs", 60),
            ConnectTimeoutMs    = GetInt(s, "mqtt.connectTimeoutMs", 10000),
            ReconnectIntervalMs = GetInt(s, "mqtt.reconnectIntervalMs", 5000),
            Topics              = topics,
        };
    }

    // ── helpers ──────────────────────────────────────────────────────────
    internal static int GetInt(IDictionary<string, string> d, string k, int def)
        => d.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : def;

    /// <summary>
    /// bool.TryParse accepts only "true" or "false" in any case, so values such as "1" or "yes"
    /// fall back to the default.
    /// </summary>
    internal static bool GetBool(IDictionary<string, string> d, string k, bool def)
        => d.TryGetValue(k, out var v) && bool.TryParse(v, out var b) ? b : def;

    internal static string GetStr(IDictionary<string, string> d, string k)
        => d.TryGetValue(k, out var v) ? v : "";

    /// <summary>
    /// Enum names match ignoring case, so "usernamepassword" gives UsernamePassword, and numeric
    /// text such as "2" also parses.
    /// </summary>
    internal static T GetEnum<T>(IDictionary<string, string> d, string k, T def) where T : struct, Enum
        => d.TryGetValue(k, out var v) && Enum.TryParse<T>(v, ignoreCase: true, out var e) ? e : def;
}
