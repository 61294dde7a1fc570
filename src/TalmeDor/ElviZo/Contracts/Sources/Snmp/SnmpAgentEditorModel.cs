using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Sources.Snmp;

/// <summary>
/// Editor model for an SNMP Agent source.
/// </summary>
public class SnmpAgentEditorModel
{
    public Guid Id { get; set; } = Guid.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public string HostOrUrl { get; set; } = "0.0.0.0";
    public int Port { get; set; } = 161;
    public string Notes { get; set; } = string.Empty;

    // SNMP Protocol version
    public SnmpVersion Version { get; set; } = SnmpVersion.V2c;

    // SNMP v1/v2c Community settings
    public string ReadCommunity { get; set; } = "public";
    public string WriteCommunity { get; set; } = "private";

    // SNMP v3 User credentials
    public string Username { get; set; } = string.Empty;
    public string ContextName { get; set; } = string.Empty;
    public SnmpAuthProtocol AuthProtocol { get; set; } = SnmpAuthProtocol.None;
    public string AuthPassword { get; set; } = string.Empty;
    public SnmpPrivProtocol PrivProtocol { get; set; } = SnmpPrivProtocol.None;
    public string PrivPassword { get; set; } = string.Empty;

    // Custom Points Array
    public List<SnmpPointDto> Points { get; set; } = new();

    // Trap Destinations Array
    public List<SnmpTrapDestinationDto> TrapDestinations { get; set; } = new();

    // Other extra non-SNMP source settings
    public Dictionary<string, string> ExtraSettings { get; set; } = new();
}

/// <summary>
/// Helper class to encode and decode the SNMP agent configuration and points to/from SourceDto.
/// </summary>
public static class SnmpAgentSettingsCodec
{
    public const string PointsJsonKey = "snmp.agent.pointsJson";
    public const string TrapDestinationsJsonKey = "snmp.agent.trapDestinationsJson";

    // Legacy keys for backward compatibility
    private const string LegacyPointsJsonKey = "snmp.pointsJson";
    private const string LegacyTrapDestinationsJsonKey = "snmp.trapDestinationsJson";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };

    static SnmpAgentSettingsCodec()
    {
        JsonOptions.Converters.Add(new System.Text.Json.Serialization.JsonStringEnumConverter());
    }

    /// <summary>
    /// Converts a SourceDto to a SnmpAgentEditorModel.
    /// </summary>
    public static SnmpAgentEditorModel ToEditorModel(SourceDto source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        // The type check is an exact, case-sensitive string match and must equal the value written
        // by ToSourceDto.
        if (source.SourceType != "norrelio.plugin.snmpagent")
            throw new InvalidOperationException($"Source '{source.Name}' is not a SnmpAgent source.");

        // A null settings map is treated as empty, so every field keeps its model default.
        var settings = source.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        var points = ReadPoints(settings);
        var trapDests = ReadTrapDestinations(settings);

        var model = new SnmpAgentEditorModel
        {
            Id = source.Id,
            Name = source.Name,
            Enabled = source.Enabled,
            HostOrUrl = "0.0.0.0",
            Port = source.Port > 0 ? source.Port : 161,
            Notes = source.Notes,
            Points = points,
            TrapDestinations = trapDests,
            ExtraSettings = CopyExtraSettings(settings)
        };

        // Extract version
        if (TryGetSetting(settings, "snmp.agent.version", "snmp.version", out var versionStr) && Enum.TryParse<SnmpVersion>(versionStr, true, out var parsedVersion))
            model.Version = parsedVersion;

        // Extract v1/v2c settings
        if (TryGetSetting(settings, "snmp.agent.readCommunity", "snmp.readCommunity", out var read))
            model.ReadCommunity = read;

        if (TryGetSetting(settings, "snmp.agent.writeCommunity", "snmp.writeCommunity", out var write))
            model.WriteCommunity = write;

        // Extract v3 settings
        if (TryGetSetting(settings, "snmp.agent.v3.username", "snmp.v3.username", out var user))
            model.Username = user;

        if (TryGetSetting(settings, "snmp.agent.v3.contextName", "snmp.v3.contextName", out var ctx))
            model.ContextName = ctx;

        // Enum names are matched case-insensitively; an unknown protocol name silently leaves
        // None.
        if (TryGetSetting(settings, "snmp.agent.v3.authProtocol", "snmp.v3.authProtocol", out var authProtoRaw) && Enum.TryParse<SnmpAuthProtocol>(authProtoRaw, true, out var parsedAuth))
            model.AuthProtocol = parsedAuth;

        if (TryGetSetting(settings, "snmp.agent.v3.authPassword", "snmp.v3.authPassword", out var authPass))
            model.AuthPassword = authPass;

        if (TryGetSetting(settings, "snmp.agent.v3.privProtocol", "snmp.v3.privProtocol", out var privProtoRaw) && Enum.TryParse<SnmpPrivProtocol>(privProtoRaw, true, out var parsedPriv))
            model.PrivProtocol = parsedPriv;

        if (TryGetSetting(settings, "snmp.agent.v3.privPassword", "snmp.v3.privPassword", out var privPass))
            model.PrivPassword = privPass;

        return model;
    }

    /// <summary>
    /// The new key wins whenever it exists, even with an empty value, so a legacy value is only
    /// read when the new key is absent.
    /// </summary>
    private static bool TryGetSetting(IDictionary<string, string> settings, string newKey, string legacyKey, out string value)
    {
        if (settings.TryGetValue(newKey, out value!))
            return true;

        return settings.TryGetValue(legacyKey, out value!);
    }

    /// <summary>
    /// Converts the editor model back into a SourceDto for persistence.
    /// </summary>
    public static SourceDto ToSourceDto(SnmpAgentEditorModel model, SourceDto? target = null)
    {
        if (model is null)
            throw new ArgumentNullException(nameof(model));

        // When a target is passed it is modified in place and returned, so the caller's instance
        // changes.
        var source = target ?? new SourceDto();
        source.Id = model.Id;
        source.Name = model.Name;
        source.SourceType = "norrelio.plugin.snmpagent";
        source.Enabled = model.Enabled;
        // The host is always cleared on save; together with the fixed value on load, the listen
        // address is not round-tripped.
        source.HostOrUrl = "";
        source.Port = model.Port > 0 ? model.Port : 161;
        source.Notes = model.Notes ?? "";

        // Extra settings are copied into a new case-insensitive map, so later writes never touch
        // the model's own dictionary.
        var settings = model.ExtraSettings != null
            ? new Dictionary<string, string>(model.ExtraSettings, StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Encode points and trap destinations JSON
        settings[PointsJsonKey] = JsonSerializer.Serialize(model.Points ?? new List<SnmpPointDto>(), JsonOptions);
        settings[TrapDestinationsJsonKey] = JsonSerializer.Serialize(model.TrapDestinations ?? new List<SnmpTrapDestinationDto>(), JsonOptions);

        // Encode settings
        settings["snmp.agent.version"] = model.Version.ToString();
        settings["snmp.agent.readCommunity"] = model.ReadCommunity ?? "";
        settings["snmp.agent.writeCommunity"] = model.WriteCommunity ?? "";

        // v3 settings
        settings["snmp.agent.v3.username"] = model.Username ?? "";
        settings["snmp.agent.v3.contextName"] = model.ContextName ?? "";
        settings["snmp.agent.v3.authProtocol"] = model.AuthProtocol.ToString();
        settings["snmp.agent.v3.authPassword"] = model.AuthPassword ?? "";
        settings["snmp.agent.v3.privProtocol"] = model.PrivProtocol.ToString();
        settings["snmp.agent.v3.privPassword"] = model.PrivPassword ?? "";

        // Legacy keys are not written, and CopyExtraSettings dropped them on load, so saving an
        // older source replaces them with the new keys.
        source.Settings = settings;

        return source;
    }

    /// <summary>
    /// Reads custom points from a SourceDto's settings dictionary.
    /// </summary>
    public static List<SnmpPointDto> ReadPoints(SourceDto source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        var settings = source.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return ReadPoints(settings);
    }

    public static List<SnmpPointDto> ReadPoints(IDictionary<string, string> settings)
    {
        // A blank new-key value counts as absent and lets the legacy key supply the points.
        if (settings.TryGetValue(PointsJsonKey, out var json) && !string.IsNullOrWhiteSpace(json))
        {
            return DeserializeList<SnmpPointDto>(json);
        }
        if (settings.TryGetValue(LegacyPointsJsonKey, out var legacyJson) && !string.IsNullOrWhiteSpace(legacyJson))
        {
            return DeserializeList<SnmpPointDto>(legacyJson);
        }

        return new List<SnmpPointDto>();
    }

    /// <summary>
    /// Any malformed JSON or a literal null yields an empty list, so a corrupt entry quietly loses
    /// all its items instead of throwing.
    /// </summary>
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

    /// <summary>
    /// Reads trap destinations from a SourceDto's settings dictionary.
    /// </summary>
    public static List<SnmpTrapDestinationDto> ReadTrapDestinations(SourceDto source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        var settings = source.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return ReadTrapDestinations(settings);
    }

    public static List<SnmpTrapDestinationDto> ReadTrapDestinations(IDictionary<string, string> settings)
    {
        if (settings.TryGetValue(TrapDestinationsJsonKey, out var json) && !string.IsNullOrWhiteSpace(json))
        {
            return DeserializeList<SnmpTrapDestinationDto>(json);
        }
        if (settings.TryGetValue(LegacyTrapDestinationsJsonKey, out var legacyJson) && !string.IsNullOrWhiteSpace(legacyJson))
        {
            return DeserializeList<SnmpTrapDestinationDto>(legacyJson);
        }

        return new List<SnmpTrapDestinationDto>();
    }

    private static Dictionary<string, string> CopyExtraSettings(IDictionary<string, string> settings)
    {
        // Every key beginning with "snmp." is excluded, so SNMP settings live only in the typed
        // fields and never leak back in through ExtraSettings.
        return settings
            .Where(kv => !kv.Key.Equals(PointsJsonKey, StringComparison.OrdinalIgnoreCase) && 
                         !kv.Key.Equals(LegacyPointsJsonKey, StringComparison.OrdinalIgnoreCase) &&
                         !kv.Key.Equals(TrapDestinationsJsonKey, StringComparison.OrdinalIgnoreCase) &&
                         !kv.Key.Equals(LegacyTrapDestinationsJsonKey, StringComparison.OrdinalIgnoreCase) &&
                         !kv.Key.StartsWith("snmp.", StringComparison.OrdinalIgnoreCase))
            .ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
    }
}
