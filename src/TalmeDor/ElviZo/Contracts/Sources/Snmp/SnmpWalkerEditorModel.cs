using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ElviZo.Contracts.Sources.Snmp;

/// <summary>
/// Represents a single SNMP observation point (OID) selected by the user.
/// </summary>
public class SnmpPointDto
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. Each new point gets its own value at
    /// construction.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string Name { get; set; } = string.Empty;

    public string Oid { get; set; } = string.Empty;

    public SourceItemAccess InternalAccess { get; set; } = SourceItemAccess.ReadWrite;

    public SourceItemAccess ExternalAccess { get; set; } = SourceItemAccess.ReadWrite;

    public SourceValueType ValueType { get; set; } = SourceValueType.Real;

    public bool Persistent { get; set; } = true;

    public string Category { get; set; } = "Root";

    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Represents a single remote SNMP trap destination.
/// </summary>
public class SnmpTrapDestinationDto
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    public string IpAddress { get; set; } = string.Empty;

    /// <summary>
    /// 162 is the standard SNMP trap port, separate from the agent port 161 that polling targets.
    /// </summary>
    public int Port { get; set; } = 162;

    public string Community { get; set; } = "public";
}

/// <summary>
/// WPF editor model for SnmpWalker source configuration.
/// </summary>
public class SnmpWalkerEditorModel
{
    public Guid Id { get; set; } = Guid.Empty;

    public string Name { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    /// <summary>
    /// SNMP target host name or IP address.
    /// </summary>
    public string HostOrUrl { get; set; } = "127.0.0.1";

    /// <summary>
    /// Target UDP port.
    /// </summary>
    public int Port { get; set; } = 161;

    public string Notes { get; set; } = string.Empty;

    // SNMP Communication Settings
    public SnmpVersion Version { get; set; } = SnmpVersion.V2c;

    /// <summary>
    /// "public" and "private" are the conventional SNMP read and write community defaults.
    /// </summary>
    public string ReadCommunity { get; set; } = "public";

    public string WriteCommunity { get; set; } = "private";

    // UDP/Timing Settings
    public int PollIntervalMs { get; set; } = 5000;

    public int RetryIntervalMs { get; set; } = 10000;

    /// <summary>
    /// With the defaults, a 2000 ms timeout ends well inside one 5000 ms poll interval.
    /// </summary>
    public int TimeoutMs { get; set; } = 2000;

    // SNMPv3 USM Settings
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// The USM fields below sit beside the community strings; Version is not checked here against
    /// either set.
    /// </summary>
    public string ContextName { get; set; } = string.Empty;

    public SnmpAuthProtocol AuthProtocol { get; set; } = SnmpAuthProtocol.None;

    public string AuthPassword { get; set; } = string.Empty;

    public SnmpPrivProtocol PrivProtocol { get; set; } = SnmpPrivProtocol.None;

    public string PrivPassword { get; set; } = string.Empty;

    // Data Observation Points
    public List<SnmpPointDto> SelectedPoints { get; set; } = new();

    public Dictionary<string, string> ExtraSettings { get; set; } = new();
}
