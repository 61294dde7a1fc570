/*
 * Describes one incoming HTTP endpoint and converts webhook source settings to and from the string
 * dictionary on a SourceDto. Encode writes the port, a JSON array of points and the optional
 * security values under fixed keys. DecodePoints reads that array back with the same serializer
 * options. The adapter reads these same keys when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Sources.WebHook
{
    /// <summary>
    /// Definition of a single incoming endpoint and its expected payload structure.
    /// </summary>
    public sealed class WebHookPointDto
    {
        /// <summary>
        /// Defaults to a fresh GUID string; the adapter uses it as the item id for catalog entries
        /// and stored values, so it is the link between a point and its received value.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        /// <summary>
        /// The adapter trims leading and trailing slashes before matching, so "/sensors/temp" and
        /// "sensors/temp/" route to the same point.
        /// </summary>
        public string RelativePath { get; set; } = "/"; // e.g. /sensors/temp
        /// <summary>
        /// Upper-cased before matching; the adapter builds the payload from the query string for
        /// GET and DELETE and from the body for every other method.
        /// </summary>
        public string Method { get; set; } = "POST";      // POST, GET, PUT, DELETE
        public string Category { get; set; }
        public string Notes { get; set; }
        public SourceValueType? ValueType { get; set; } = SourceValueType.Json;
        
        // Additional metadata
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();
    }

    public static class WebHookSourceSettingsCodec
    {
        public const string Port = "webhook.port";
        public const string PointsJson = "webhook.pointsJson";
        public const string ApiKey = "webhook.apiKey";
        public const string EnableSsl = "webhook.enableSsl";
        public const string AllowedIps = "webhook.allowedIps";
        public const string CertPath = "webhook.certPath";
        public const string CertPassword = "webhook.certPassword";

        public static SourceDto Encode(Guid id, string name, bool enabled, int port, string notes, List<WebHookPointDto> points, string apiKey = null, bool enableSsl = false, string allowedIps = null, string certPath = null, string certPassword = null)
        {
            var def = new SourceDto
            {
                Id = id,
                Name = name,
                SourceType = "norrelio.plugin.webhook",
                Enabled = enabled,
                Notes = notes
            };

            def.Settings[Port] = port.ToString();
            // A null list is stored as "[]", so DecodePoints finds a parseable array.
            def.Settings[PointsJson] = JsonSerializer.Serialize(points ?? new List<WebHookPointDto>(), JsonOptions);
            
            // Optional strings are written only when non-blank, so an absent key reads back as
            // null in the adapter; EnableSsl is written every time as "True" or "False".
            if (!string.IsNullOrWhiteSpace(apiKey)) def.Settings[ApiKey] = apiKey;
            def.Settings[EnableSsl] = enableSsl.ToString();
            if (!string.IsNullOrWhiteSpace(allowedIps)) def.Settings[AllowedIps] = allowedIps;
            if (!string.IsNullOrWhiteSpace(certPath)) def.Settings[CertPath] = certPath;
            if (!string.IsNullOrWhiteSpace(certPassword)) def.Settings[CertPassword] = certPassword;

            return def;
        }

        public static List<WebHookPointDto> DecodePoints(SourceDto source)
        {
            // A missing key, a blank value, invalid JSON and a literal "null" all give an empty
            // list, with no error reported.
            if (source.Settings.TryGetValue(PointsJson, out var json) && !string.IsNullOrWhiteSpace(json))
            {
                try { return JsonSerializer.Deserialize<List<WebHookPointDto>>(json, JsonOptions) ?? new(); }
                catch { return new List<WebHookPointDto>(); }
            }
            return new List<WebHookPointDto>();
        }

        /// <summary>
        /// Shared by Encode and DecodePoints; case-insensitive names let JSON whose property casing
        /// differs still bind.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };
    }
}
