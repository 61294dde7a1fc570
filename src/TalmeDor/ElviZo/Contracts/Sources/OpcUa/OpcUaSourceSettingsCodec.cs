/*
 * Converts a generic SourceDto with a string-to-string Settings dictionary to and from the OPC UA
 * editor model, and supplies the lookup and parse helpers that OpcUaSourceOptions also uses.
 * Decode reads each known setting through a list of key aliases, then copies every setting that
 * IsKnownKey rejects into ExtraSettings. Encode writes those extras first and then the known
 * values, always under their "opcua." key names, with the timing floors applied. A Decode followed
 * by an Encode therefore turns bare alias keys into prefixed ones and keeps unrelated keys. For
 * example, namespaceFilter "2,3" comes back as opcua.namespaceIndexes "2,3".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Sources.OpcUa;

public static class OpcUaSourceSettingsCodec
{
	/// <summary>
	/// Case-insensitive property names let node JSON with differently cased keys still bind.
	/// Enum-typed members are read and written as names.
	/// </summary>
	private static readonly JsonSerializerOptions JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true,
		Converters = { new JsonStringEnumConverter() }
	};

	/// <summary>
	/// Reads the same keys in the same order as OpcUaSourceOptions.From, but stores raw values with
	/// no floors or trimming. Throws on a null source.
	/// </summary>
	public static OpcUaSourceEditorModel Decode(SourceDto source)
	{
		if (source == null) throw new ArgumentNullException(nameof(source));

		var model = new OpcUaSourceEditorModel
		{
			Id = source.Id,
			Name = source.Name,
			Enabled = source.Enabled,
			EndpointUrl = string.IsNullOrWhiteSpace(source.HostOrUrl)
				? FirstNonEmpty(source.Settings, "opcua.endpointUrl", "endpointUrl") ?? ""
				: source.HostOrUrl,
			SecurityMode = FirstNonEmpty(source.Settings, "opcua.securityMode", "securityMode") ?? "None",
			SecurityPolicy = FirstNonEmpty(source.Settings, "opcua.securityPolicy", "securityPolicy") ?? "None",
			AuthMode = FirstNonEmpty(source.Settings, "opcua.authMode", "authMode") ?? "Anonymous",
			Username = FirstNonEmpty(source.Settings, "opcua.username", "username") ?? "",
			Password = FirstNonEmpty(source.Settings, "opcua.password", "password") ?? "",
			ConnectTimeoutMs = FirstInt(source.Settings, 5000, "opcua.connectTimeoutMs", "connectTimeoutMs"),
			PollIntervalMs = FirstInt(source.Settings, 1000, "opcua.pollIntervalMs", "pollIntervalMs"),
			ReconnectIntervalMs = FirstInt(source.Settings, 5000, "opcua.reconnectIntervalMs", "reconnectIntervalMs"),
			HealthCheckIntervalMs = FirstInt(source.Settings, 5000, "opcua.healthCheckIntervalMs", "healthCheckIntervalMs"),
			RootNodeId = FirstNonEmpty(source.Settings, "opcua.rootNodeId", "rootNodeId") ?? "i=84",
			AutoBrowse = FirstBool(source.Settings, true, "opcua.autoBrowse", "autoBrowse"),
			AutoAcceptServerCertificate = FirstBool(source.Settings, false, "opcua.autoAcceptServerCertificate", "autoAcceptServerCertificate"),
			NodesJson = FirstNonEmpty(source.Settings, "opcua.nodesJson", "nodesJson") ?? "",
			SelectedNodes = ParseNodes(FirstNonEmpty(source.Settings, "opcua.nodesJson", "nodesJson")),
			NamespaceIndexes = FirstNonEmpty(source.Settings, "opcua.namespaceIndexes", "namespaceIndexes", "opcua.namespaceFilter", "namespaceFilter") ?? "",
			Notes = source.Notes ?? ""
		};

		// Every alias key, including the namespaceFilter pair, is left out here. Otherwise Encode
		// would write it back beside the prefixed value.
		foreach (var kvp in source.Settings)
		{
			if (IsKnownKey(kvp.Key))
				continue;

			model.ExtraSettings[kvp.Key] = kvp.Value;
		}

		return model;
	}

	/// <summary>
	/// Throws on a null model. An empty Id is replaced with a fresh Guid, and a blank name gets the
	/// default name.
	/// </summary>
	public static SourceDto Encode(OpcUaSourceEditorModel model)
	{
		if (model == null) throw new ArgumentNullException(nameof(model));

		var dto = new SourceDto
		{
			Id = model.Id == Guid.Empty ? Guid.NewGuid() : model.Id,
			Name = string.IsNullOrWhiteSpace(model.Name) ? "New OPC UA Source" : model.Name.Trim(),
			SourceType = "norrelio.plugin.opcuaclient",
			Enabled = model.Enabled,
			HostOrUrl = model.EndpointUrl?.Trim() ?? "",
			Port = 0, // Порт бывает встроен в URL; таймауты и параметры — в Settings
			Notes = model.Notes?.Trim() ?? ""
		};

		// Extras go in first so that the known keys written below overwrite any extra that shares
		// their name.
		foreach (var kv in model.ExtraSettings)
			dto.Settings[kv.Key] = kv.Value;

		dto.Settings["opcua.endpointUrl"] = model.EndpointUrl?.Trim() ?? "";
		dto.Settings["opcua.securityMode"] = model.SecurityMode?.Trim() ?? "None";
		dto.Settings["opcua.securityPolicy"] = model.SecurityPolicy?.Trim() ?? "None";
		dto.Settings["opcua.authMode"] = model.AuthMode?.Trim() ?? "Anonymous";
		dto.Settings["opcua.username"] = model.Username ?? "";
		dto.Settings["opcua.password"] = model.Password ?? "";
		// Floors match OpcUaSourceOptions.From: a ConnectTimeoutMs of 0 is written as "100".
		dto.Settings["opcua.connectTimeoutMs"] = Math.Max(100, model.ConnectTimeoutMs).ToString();
		dto.Settings["opcua.pollIntervalMs"] = Math.Max(100, model.PollIntervalMs).ToString();
		dto.Settings["opcua.reconnectIntervalMs"] = Math.Max(250, model.ReconnectIntervalMs).ToString();
		dto.Settings["opcua.healthCheckIntervalMs"] = Math.Max(250, model.HealthCheckIntervalMs).ToString();
		dto.Settings["opcua.rootNodeId"] = string.IsNullOrWhiteSpace(model.RootNodeId) ? "i=84" : model.RootNodeId.Trim();
		// bool.ToString writes "True" or "False", which FirstBool reads back with bool.TryParse.
		dto.Settings["opcua.autoBrowse"] = model.AutoBrowse.ToString();
		dto.Settings["opcua.autoAcceptServerCertificate"] = model.AutoAcceptServerCertificate.ToString();
		// A null list is written as "[]", which ParseNodes reads back as an empty list.
		dto.Settings["opcua.nodesJson"] = JsonSerializer.Serialize(model.SelectedNodes ?? new List<SourceItemDescriptor>(), JsonOptions);
		dto.Settings["opcua.namespaceIndexes"] = model.NamespaceIndexes ?? "";

		return dto;
	}

	/// <summary>
	/// Compares without regard to case and covers every prefixed key and bare alias read by Decode.
	/// </summary>
	public static bool IsKnownKey(string key) =>
		key.Equals("opcua.endpointUrl", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("endpointUrl", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.securityMode", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("securityMode", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.securityPolicy", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("securityPolicy", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.authMode", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("authMode", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.username", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("username", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.password", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("password", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.connectTimeoutMs", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("connectTimeoutMs", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.pollIntervalMs", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("pollIntervalMs", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.reconnectIntervalMs", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("reconnectIntervalMs", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.healthCheckIntervalMs", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("healthCheckIntervalMs", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.rootNodeId", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("rootNodeId", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.autoBrowse", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("autoBrowse", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.autoAcceptServerCertificate", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("autoAcceptServerCertificate", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.nodesJson", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("nodesJson", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.namespaceIndexes", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("namespaceIndexes", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("opcua.namespaceFilter", StringComparison.OrdinalIgnoreCase) ||
		key.Equals("namespaceFilter", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Первый truthy параметр из списка ключей (для обратной совместимости с алиасами без opcua.).
	/// </summary>
	public static string? FirstNonEmpty(Dictionary<string, string> settings, params string[] keys)
	{
		// Keys are tried in the order given, and a key holding only whitespace counts as missing.
		// A match depends on the comparer of the dictionary passed in.
		foreach (var k in keys)
		{
			if (settings.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v))
				return v;
		}
		return null;
	}

	public static int FirstInt(Dictionary<string, string> settings, int defaultValue, params string[] keys)
	{
		foreach (var k in keys)
		{
			// A key whose value fails int.TryParse does not stop the search. For example,
			// "opcua.pollIntervalMs"="abc" with "pollIntervalMs"="250" yields 250.
			if (settings.TryGetValue(k, out var v) && int.TryParse(v, out var n))
				return n;
		}
		return defaultValue;
	}

	public static bool FirstBool(Dictionary<string, string> settings, bool defaultValue, params string[] keys)
	{
		foreach (var k in keys)
		{
			// Absent keys and unreadable values both move on to the next alias. "yes", for
			// example, is skipped.
			if (!settings.TryGetValue(k, out var v))
				continue;

			if (bool.TryParse(v, out var b))
				return b;
			// Beyond the "true"/"false" forms that bool.TryParse accepts, only the exact strings
			// "1" and "0" count.
			if (v == "1")
				return true;
			if (v == "0")
				return false;
		}
		return defaultValue;
	}

	/// <summary>
	/// Accepts a JSON array of objects, a JSON array of strings, or plain text split on newlines,
	/// semicolons and commas. Blank input yields an empty list.
	/// </summary>
	public static List<SourceItemDescriptor> ParseNodes(string? raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
			return new List<SourceItemDescriptor>();

		var trimmed = raw.Trim();
		var looksJson = trimmed.StartsWith("[") || trimmed.StartsWith("{");

		if (looksJson)
		{
			try
			{
				List<SourceItemDescriptor>? nodes;
				try
				{
					nodes = JsonSerializer.Deserialize<List<SourceItemDescriptor>>(trimmed, JsonOptions);
				}
				catch (JsonException)
				{
					nodes = null;
				}
				// Objects with blank Ids are dropped. If every Id is blank, the text is retried as
				// a string array below.
				if (nodes != null && nodes.Any(x => !string.IsNullOrWhiteSpace(x.Id)))
					return nodes.Where(x => !string.IsNullOrWhiteSpace(x.Id)).ToList();

				// A string array lands here because the object parse above threw. An array of
				// objects with no Ids fails here and falls to the catch.
				var ids = JsonSerializer.Deserialize<List<string>>(trimmed, JsonOptions);
				if (ids != null)
					return ids.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => new SourceItemDescriptor { Id = x.Trim(), DisplayName = x.Trim() }).ToList();
			}
			catch
			{
				// Text that starts like JSON but fits neither shape, such as a single {...}
				// object, gives an empty list rather than being split as plain text.
				return new List<SourceItemDescriptor>();
			}
		}

		// Plain text such as "A, B" gives two descriptors, each with the trimmed part as both Id
		// and DisplayName.
		return trimmed
			.Split(new[] { '\r', '\n', ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
			.Select(x => x.Trim())
			.Where(x => x.Length > 0)
			.Select(x => new SourceItemDescriptor { Id = x, DisplayName = x })
			.ToList();
	}
}
