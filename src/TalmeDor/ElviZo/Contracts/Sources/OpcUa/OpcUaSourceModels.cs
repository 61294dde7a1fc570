/*
 * Turns a stored source definition into OPC UA connection settings, in two shapes: a mutable model
 * for editing and an init-only options object built once from a definition.
 * OpcUaSourceOptions.From reads the definition's Settings dictionary through the helpers of
 * OpcUaSourceSettingsCodec, trying the "opcua."-prefixed key first and the bare alias second. It
 * then trims the text values and raises the timing values to fixed floors. Its key lists and
 * fallback defaults match those used by the codec's Decode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElviZo.Contracts.Sources.OpcUa;

/// <summary>
/// Holds editor state as plain mutable values, without clamping or trimming. Its initial values are
/// the same fallbacks that Decode uses when a setting is absent.
/// </summary>
public sealed class OpcUaSourceEditorModel
{
	public Guid Id { get; set; } = Guid.NewGuid();
	public string Name { get; set; } = "New OPC UA Source";
	public bool Enabled { get; set; } = true;

	public string EndpointUrl { get; set; } = "";
	public string SecurityMode { get; set; } = "None";
	public string SecurityPolicy { get; set; } = "None";
	public string AuthMode { get; set; } = "Anonymous";

	public string Username { get; set; } = "";
	public string Password { get; set; } = "";

	/// <summary>
	/// Values such as 50 are kept as entered here, and raised to their floor only when the model is
	/// encoded or turned into options.
	/// </summary>
	public int ConnectTimeoutMs { get; set; } = 5000;
	public int PollIntervalMs { get; set; } = 1000;
	public int ReconnectIntervalMs { get; set; } = 5000;
	public int HealthCheckIntervalMs { get; set; } = 5000;

	public string RootNodeId { get; set; } = "i=84";
	public bool AutoBrowse { get; set; } = true;
	public bool AutoAcceptServerCertificate { get; set; }

	/// <summary>
	/// Raw node text as read from settings, kept next to the parsed SelectedNodes. Encode writes
	/// the node list from SelectedNodes, not from this text.
	/// </summary>
	public string NodesJson { get; set; } = "";
	public List<SourceItemDescriptor> SelectedNodes { get; set; } = new();
	/// <summary>
	/// Free text of namespace numbers. It is parsed into a set only by OpcUaSourceOptions.
	/// </summary>
	public string NamespaceIndexes { get; set; } = "";

	public string Notes { get; set; } = "";

	/// <summary>
	/// Holds settings that no known key or alias matches, so that Encode can write them back.
	/// Lookups ignore case.
	/// </summary>
	public Dictionary<string, string> ExtraSettings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class OpcUaSourceOptions
{
	public string EndpointUrl { get; init; } = "";
	public string SecurityMode { get; init; } = "None";
	public string SecurityPolicy { get; init; } = "None";
	public string AuthMode { get; init; } = "Anonymous";
	public string Username { get; init; } = "";
	public string Password { get; init; } = "";

	public int ConnectTimeoutMs { get; init; } = 5000;
	public int PollIntervalMs { get; init; } = 1000;
	public int ReconnectIntervalMs { get; init; } = 5000;
	public int HealthCheckIntervalMs { get; init; } = 5000;

	public string RootNodeId { get; init; } = "i=84";
	public bool AutoBrowse { get; init; } = true;
	public bool AutoAcceptServerCertificate { get; init; }

	/// <summary>
	/// Parallel to SelectedNodes: the Id of each parsed node, in the same order.
	/// </summary>
	public List<string> SelectedNodeIds { get; init; } = new();
	public List<SourceItemDescriptor> SelectedNodes { get; init; } = new();
	public HashSet<ushort> NamespaceIndexesFilter { get; init; } = new();

	/// <summary>
	/// Builds runtime options from a definition, throwing on null. A setting missing, blank or
	/// unparsable under every alias falls back to the default shown.
	/// </summary>
	public static OpcUaSourceOptions From(SourceDto definition)
	{
		if (definition == null) throw new ArgumentNullException(nameof(definition));

		// A non-blank HostOrUrl wins over any endpoint key in Settings, so endpointUrl is never
		// null when it is trimmed below.
		var endpointUrl = definition.HostOrUrl;
		if (string.IsNullOrWhiteSpace(endpointUrl))
		{
			endpointUrl = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
				"opcua.endpointUrl", "endpointUrl") ?? "";
		}

		var securityMode = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
			"opcua.securityMode", "securityMode") ?? "None";

		var securityPolicy = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
			"opcua.securityPolicy", "securityPolicy") ?? "None";

		var authMode = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
			"opcua.authMode", "authMode") ?? "Anonymous";

		var username = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
			"opcua.username", "username") ?? "";

		var password = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
			"opcua.password", "password") ?? "";

		var connectTimeoutMs = OpcUaSourceSettingsCodec.FirstInt(definition.Settings, 5000,
			"opcua.connectTimeoutMs", "connectTimeoutMs");

		var pollIntervalMs = OpcUaSourceSettingsCodec.FirstInt(definition.Settings, 1000,
			"opcua.pollIntervalMs", "pollIntervalMs");

		var reconnectIntervalMs = OpcUaSourceSettingsCodec.FirstInt(definition.Settings, 5000,
			"opcua.reconnectIntervalMs", "reconnectIntervalMs");

		var healthCheckIntervalMs = OpcUaSourceSettingsCodec.FirstInt(definition.Settings, 5000,
			"opcua.healthCheckIntervalMs", "healthCheckIntervalMs");

		var rootNodeId = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
			"opcua.rootNodeId", "rootNodeId") ?? "i=84";

		var autoBrowse = OpcUaSourceSettingsCodec.FirstBool(definition.Settings, true,
			"opcua.autoBrowse", "autoBrowse");

		var autoAcceptCert = OpcUaSourceSettingsCodec.FirstBool(definition.Settings, false,
			"opcua.autoAcceptServerCertificate", "autoAcceptServerCertificate");

		// May be null; ParseNodes then yields an empty list, so both node lists end up empty.
		var nodesJson = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
			"opcua.nodesJson", "nodesJson");
		var parsedNodes = OpcUaSourceSettingsCodec.ParseNodes(nodesJson);
		var selectedIds = parsedNodes.Select(x => x.Id).ToList();

		// The four aliases are tried in order. A non-blank "opcua.namespaceIndexes" hides any
		// namespaceFilter value.
		var nsRaw = OpcUaSourceSettingsCodec.FirstNonEmpty(definition.Settings,
			"opcua.namespaceIndexes", "namespaceIndexes", "opcua.namespaceFilter", "namespaceFilter");
		var nsFilter = ParseNamespaceIndexes(nsRaw);

		// Floors: timeout 50 becomes 100, reconnect -1 becomes 250, and larger values pass
		// through. Only the mode, policy, endpoint and root strings are trimmed, while username
		// and password are kept exactly.
		return new OpcUaSourceOptions
		{
			EndpointUrl = endpointUrl.Trim(),
			SecurityMode = securityMode.Trim(),
			SecurityPolicy = securityPolicy.Trim(),
			AuthMode = authMode.Trim(),
			Username = username,
			Password = password,
			ConnectTimeoutMs = Math.Max(100, connectTimeoutMs),
			PollIntervalMs = Math.Max(100, pollIntervalMs),
			ReconnectIntervalMs = Math.Max(250, reconnectIntervalMs),
			HealthCheckIntervalMs = Math.Max(250, healthCheckIntervalMs),
			RootNodeId = string.IsNullOrWhiteSpace(rootNodeId) ? "i=84" : rootNodeId.Trim(),
			AutoBrowse = autoBrowse,
			AutoAcceptServerCertificate = autoAcceptCert,
			SelectedNodes = parsedNodes,
			SelectedNodeIds = selectedIds,
			NamespaceIndexesFilter = nsFilter
		};
	}

	/// <summary>
	/// Splits on commas, semicolons and whitespace and keeps the parts that parse as ushort. For
	/// example, "0, 2;x;70000;2" gives {0, 2}: "x" and the out-of-range 70000 are dropped, and the
	/// repeated 2 collapses in the set.
	/// </summary>
	private static HashSet<ushort> ParseNamespaceIndexes(string? raw)
	{
		var hs = new HashSet<ushort>();
		if (string.IsNullOrWhiteSpace(raw)) return hs;

		var parts = raw.Split(new[] { ',', ';', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		foreach (var p in parts)
		{
			if (ushort.TryParse(p.Trim(), out var ns)) hs.Add(ns);
		}
		return hs;
	}
}
