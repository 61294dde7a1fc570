using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElviZo.Contracts.Sources.Snmp;

/// <summary>
/// Converts source DTO settings to and from SnmpWalker editor models.
/// </summary>
public static class SnmpWalkerSettingsCodec
{
    /// <summary>
    /// JSON points key.
    /// </summary>
    public const string PointsJsonKey = "snmp.walker.pointsJson";

    /// <summary>
    /// Legacy shared points key.
    /// </summary>
    private const string LegacyPointsJsonKey = "snmp.pointsJson";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    static SnmpWalkerSettingsCodec()
    {
        JsonOptions.Converters.Add(new JsonStringEnumConverter());
    }

    /// <summary>
    /// Converts a SourceDto to SnmpWalkerEditorModel.
    /// </summary>
    public static SnmpWalkerEditorModel ToEditorModel(SourceDto source)
    {
        if (source is null) throw new ArgumentNullException(nameof(source));

        if (!string.Equals(source.SourceType, "norrelio.plugin.snmpwalker", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"Source '{source.Name}' is not a SnmpWalker source.");

        var settings = source.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var model = new SnmpWalkerEditorModel
        {
            Id = source.Id,
            Name = source.Name,
            Enabled = source.Enabled,
            HostOrUrl = source.HostOrUrl ?? "127.0.0.1",
            Port = source.Port > 0 ? source.Port : 161,
            Notes = source.Notes,
            SelectedPoints = ReadPoints(settings),
            ExtraSettings = CopyExtraSettings(settings)
        };

        if (TryGetSetting(settings, "snmp.walker.version", "snmp.version", out var version) &&
            Enum.TryParse<SnmpVersion>(version, true, out var parsedVersion))
            model.Version = parsedVersion;

        if (TryGetSetting(settings, "snmp.walker.readCommunity", "snmp.readCommunity", out var rc))
            model.ReadCommunity = rc;

        if (TryGetSetting(settings, "snmp.walker.writeCommunity", "snmp.writeCommunity", out var wc))
            model.WriteCommunity = wc;

        if (TryGetSetting(settings, "snmp.walker.v3.username", "snmp.v3.username", out var username))
            model.Username = username;

        if (TryGetSetting(settings, "snmp.walker.v3.contextName", "snmp.v3.contextName", out var context))
            model.ContextName = context;

        if (TryGetSetting(settings, "snmp.walker.v3.authProtocol", "snmp.v3.authProtocol", out var auth) &&
            Enum.TryParse<SnmpAuthProtocol>(auth, true, out var authProto))
            model.AuthProtocol = authProto;

        if (TryGetSetting(settings, "snmp.walker.v3.authPassword", "snmp.v3.authPassword", out var authPass))
            model.AuthPassword = authPass;

        if (TryGetSetting(settings, "snmp.walker.v3.privProtocol", "snmp.v3.privProtocol", out var priv) &&
            Enum.TryParse<SnmpPrivProtocol>(priv, true, out var privProto))
            model.PrivProtocol = privProto;

        if (TryGetSetting(settings, "snmp.walker.v3.privPassword", "snmp.v3.privPassword", out var privPass))
            model.PrivPassword = privPass;

        if (TryGetSetting(settings, "snmp.walker.pollInterval", "snmp.pollInterval", out var poll) && int.TryParse(poll, out var pollMs))
            model.PollIntervalMs = pollMs;

        if (TryGetSetting(settings, "snmp.walker.retryInterval", "snmp.retryInterval", out var retry) && int.TryParse(retry, out var retryMs))
            model.RetryIntervalMs = retryMs;

        if (TryGetSetting(settings, "snmp.walker.timeout", "snmp.timeout", out var timeout) && int.TryParse(timeout, out var timeoutMs))
            model.TimeoutMs = timeoutMs;

        return model;
    }

    private static bool TryGetSetting(IDictionary<string, string> settings, string newKey, string legacyKey, out string value)
    {
        if (settings.TryGetValue(newKey, out value))
        {
            return true;
        }

        return settings.TryGetValue(legacyKey, out value);
    }

    /// <summary>
    /// Converts an editor model back to a source DTO while preserving unrelated settings.
    /// </summary>
    public static SourceDto ToSourceDto(SnmpWalkerEditorModel model, SourceDto? target = null)
    {
        if (model is null) throw new ArgumentNullException(nameof(model));

        var source = target ?? new SourceDto();

        source.Id = model.Id;
        source.Name = model.Name;
        source.SourceType = "norrelio.plugin.snmpwalker";
        source.Enabled = model.Enabled;
        source.HostOrUrl = model.HostOrUrl ?? "127.0.0.1";
        source.Port = model.Port > 0 ? model.Port : 161;
        source.Notes = model.Notes ?? "";

        var settings = model.ExtraSettings is null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(model.ExtraSettings, StringComparer.OrdinalIgnoreCase);

        settings[PointsJsonKey] = JsonSerializer.Serialize(model.SelectedPoints ?? new List<SnmpPointDto>(), JsonOptions);

        settings["snmp.walker.version"] = model.Version.ToString();
        settings["snmp.walker.readCommunity"] = model.ReadCommunity ?? "public";
        settings["snmp.walker.writeCommunity"] = model.WriteCommunity ?? "private";
        settings["snmp.walker.v3.username"] = model.Username ?? "";
        settings["snmp.walker.v3.contextName"] = model.ContextName ?? "";
        settings["snmp.walker.v3.authProtocol"] = model.AuthProtocol.ToString();
        settings["snmp.walker.v3.authPassword"] = model.AuthPassword ?? "";
        settings["snmp.walker.v3.privProtocol"] = model.PrivProtocol.ToString();
        settings["snmp.walker.v3.privPassword"] = model.PrivPassword ?? "";
        settings["snmp.walker.pollInterval"] = model.PollIntervalMs.ToString();
        settings["snmp.walker.retryInterval"] = model.RetryIntervalMs.ToString();
        settings["snmp.walker.timeout"] = model.TimeoutMs.ToString();

        source.Settings = settings;

        return source;
    }

    /// <summary>
    /// Reads SnmpPointDto list from settings.
    /// </summary>
    public static List<SnmpPointDto> ReadPoints(IDictionary<string, string> settings)
    {
        if (settings.TryGetValue(PointsJsonKey, out var pointsJson) && !string.IsNullOrWhiteSpace(pointsJson))
        {
            return DeserializeList<SnmpPointDto>(pointsJson);
        }

        if (settings.TryGetValue(LegacyPointsJsonKey, out var legacyJson) && !string.IsNullOrWhiteSpace(legacyJson))
        {
            return DeserializeList<SnmpPointDto>(legacyJson);
        }

        return new List<SnmpPointDto>();
    }

    private static List<T> DeserializeList<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<List<T>>(json, JsonOptions) ?? new List<T>();
        }
        catch
        {
            return new List<T>();
        }
    }

    private static Dictionary<string, string> CopyExtraSettings(IDictionary<string, string> settings)
    {
        return settings
            .Where(kv =>
                !string.Equals(kv.Key, PointsJsonKey, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(kv.Key, LegacyPointsJsonKey, StringComparison.OrdinalIgnoreCase) &&
                !kv.Key.StartsWith("snmp.", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
    }
}
