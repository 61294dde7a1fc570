using System;
using ElviZo.Abstractions.Logic;
using ElviZo.Abstractions.Sources;
using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Sources.Snmp;

/// <summary>
/// Data transfer object representing a custom SNMP point/variable served by the agent.
/// </summary>
public class SnmpPointDto
{
    /// <summary>
    /// Each new point gets a 32-hex-digit id with no dashes; a deserialized point keeps its stored
    /// id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string Oid { get; set; } = string.Empty;
    public SourceItemAccess InternalAccess { get; set; } = SourceItemAccess.ReadWrite;
    public SourceItemAccess ExternalAccess { get; set; } = SourceItemAccess.ReadWrite;
    public SourceValueType ValueType { get; set; } = SourceValueType.String;
    public bool Persistent { get; set; } = true;
    public string Category { get; set; } = "Root";
    public string Notes { get; set; } = string.Empty;
}

/// <summary>
/// Data transfer object representing a destination where SNMP traps are sent.
/// </summary>
public class SnmpTrapDestinationDto
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string IpAddress { get; set; } = string.Empty;
    /// <summary>
    /// New trap destinations default to port 162 and the "public" community.
    /// </summary>
    public int Port { get; set; } = 162;
    public string Community { get; set; } = "public";
}
