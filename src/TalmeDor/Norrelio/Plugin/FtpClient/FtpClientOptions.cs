/*
 * Turns a source definition's loose string settings into typed FTP/SFTP connection options and a
 * list of remote folders. From copies the settings into a case-insensitive lookup and overrides
 * each default only when its key is present and its value parses. Protocol is read before the SFTP
 * port rule is applied. ConnectionSupervisor later uses Protocol to choose its transport and
 * ReconnectIntervalMs to pace its checks.
 */
using ElviZo.Contracts.Sources;

namespace Norrelio.Plugin.FtpClient;

public class FtpClientOptions
{
    // ── Connection ────────────────────────────────────────────────────────────
    public string    Host     { get; set; } = "";
    /// <summary>
    /// The FTP control port. From switches it to 22 for SFTP unless a Port setting parses.
    /// </summary>
    public int       Port     { get; set; } = 21;
    /// <summary>
    /// SFTP makes ConnectionSupervisor create an SftpTransport; every other value gets an
    /// FtpTransport.
    /// </summary>
    public FtpProtocol Protocol { get; set; } = FtpProtocol.FTP;
    public string    Username { get; set; } = "";
    public string    Password { get; set; } = "";

    // ── FTP-specific ─────────────────────────────────────────────────────────
    public bool UseTls      { get; set; } = false;
    public bool PassiveMode { get; set; } = true;

    // ── SFTP-specific ─────────────────────────────────────────────────────────
    public SftpAuthMode AuthMode             { get; set; } = SftpAuthMode.Password;
    public string       PrivateKeyPath        { get; set; } = "";
    public string       PrivateKeyPassphrase  { get; set; } = "";

    // ── Timeouts & Retry ──────────────────────────────────────────────────────
    public int MaxRetries           { get; set; } = 3;
    public int ConnectTimeoutMs     { get; set; } = 10_000;
    /// <summary>
    /// The supervisor waits this long between checks when the value is above zero. At zero or below
    /// it falls back to its 5s heartbeat. After 5 failures it waits the larger of this value and
    /// 30s.
    /// </summary>
    public int ReconnectIntervalMs  { get; set; } = 5_000;

    // ── Folders ───────────────────────────────────────────────────────────────
    // Each folder has its own path and filter.
    public List<RemoteFolder> Folders { get; set; } = new();

    /// <summary>
    /// Build strongly-typed options from the SourceDto.Settings dictionary.
    /// </summary>
    public static FtpClientOptions From(SourceDto definition)
    {
        var opts = new FtpClientOptions();
        // With no settings at all the defaults stand: FTP on port 21, passive mode, 5s reconnect
        // and no folders.
        if (definition.Settings == null) return opts;

        // The case-insensitive copy lets "host" and "Host" match. Settings keys that differ only
        // in case make this copy throw, and the exception escapes From.
        var d = new Dictionary<string, string?>(definition.Settings, StringComparer.OrdinalIgnoreCase);

        // A missing key, or a value that fails to parse, leaves the property at its default.
        if (d.TryGetValue("Host",                out var h))  opts.Host                = h!;
        if (d.TryGetValue("Port",                out var pt) && int.TryParse(pt, out var port))
                                                               opts.Port                = port;
        // Case-insensitive enum parse, so "sftp" selects SFTP. SFTP without a port of its own
        // takes the SSH port 22.
        if (d.TryGetValue("Protocol",            out var pr) && Enum.TryParse<FtpProtocol>(pr, true, out var proto))
                                                               opts.Protocol            = proto;
        // pt is still set from the Port lookup; when that key is absent it is null and TryParse
        // fails. So Protocol=sftp with no Port gives 22, and Protocol=sftp with Port=2222 keeps
        // 2222.
        if (opts.Protocol == FtpProtocol.SFTP && !int.TryParse(pt, out _))
                                                               opts.Port                = 22;
        if (d.TryGetValue("Username",            out var u))  opts.Username            = u!;
        if (d.TryGetValue("Password",            out var pw)) opts.Password            = pw!;
        if (d.TryGetValue("UseTls",              out var ut) && bool.TryParse(ut, out var tls))
                                                               opts.UseTls              = tls;
        if (d.TryGetValue("PassiveMode",         out var pm) && bool.TryParse(pm, out var pass))
                                                               opts.PassiveMode         = pass;
        if (d.TryGetValue("AuthMode",            out var am) && Enum.TryParse<SftpAuthMode>(am, true, out var auth))
                                                               opts.AuthMode            = auth;
        if (d.TryGetValue("PrivateKeyPath",      out var kp)) opts.PrivateKeyPath       = kp!;
        if (d.TryGetValue("PrivateKeyPassphrase",out var kpp)) opts.PrivateKeyPassphrase = kpp!;
        if (d.TryGetValue("MaxRetries",          out var mr) && int.TryParse(mr, out var maxR))
                                                               opts.MaxRetries          = maxR;
        if (d.TryGetValue("ConnectTimeoutMs",    out var ct) && int.TryParse(ct, out var cto))
                                                               opts.ConnectTimeoutMs    = cto;
        if (d.TryGetValue("ReconnectIntervalMs", out var ri) && int.TryParse(ri, out var interval))
                                                               opts.ReconnectIntervalMs = interval;

        // Deserialise remote folders from JSON string
        if (d.TryGetValue("FoldersJson", out var fj) && !string.IsNullOrWhiteSpace(fj))
        {
            // Any parse or type error here is swallowed. Folders keeps whatever was added before
            // the error, which is nothing if deserialization itself throws.
            try
            {
                var jsonOpts = new System.Text.Json.JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                };
                // Deserialization matches RemoteFolder properties case-insensitively. Properties
                // missing from the JSON keep RemoteFolder's defaults.
                var loaded = System.Text.Json.JsonSerializer.Deserialize<List<RemoteFolder>>(fj, jsonOpts);
                // The fallback below runs only when deserialization returns null or an empty list.
                if (loaded != null && loaded.Count > 0)
                {
                    opts.Folders = loaded;
                }
                else
                {
                    // Fallback: manual parse with generous case-insensitive matching
                    using var doc = System.Text.Json.JsonDocument.Parse(fj);
                    // A non-array root, such as a JSON null, adds no folders.
                    if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Array)
                    {
                        foreach (var el in doc.RootElement.EnumerateArray())
                        {
                            var folder = new RemoteFolder();
                            foreach (var prop in el.EnumerateObject())
                            {
                                // Unknown property names are skipped. An explicit JSON null is
                                // replaced by the same default RemoteFolder uses, a fresh Id for
                                // Id. A non-string value makes GetString throw, which ends parsing
                                // through the outer catch.
                                if (string.Equals(prop.Name, "Id", StringComparison.OrdinalIgnoreCase))
                                    folder.Id = prop.Value.GetString() ?? Guid.NewGuid().ToString("N");
                                else if (string.Equals(prop.Name, "Path", StringComparison.OrdinalIgnoreCase))
                                    folder.Path = prop.Value.GetString() ?? "/";
                                else if (string.Equals(prop.Name, "Filter", StringComparison.OrdinalIgnoreCase))
                                    folder.Filter = prop.Value.GetString() ?? "*.*";
                                else if (string.Equals(prop.Name, "Label", StringComparison.OrdinalIgnoreCase))
                                    folder.Label = prop.Value.GetString() ?? "";
                                else if (string.Equals(prop.Name, "PollIntervalSeconds", StringComparison.OrdinalIgnoreCase))
                                    folder.PollIntervalSeconds = prop.Value.GetInt32();
                            }
                            // Each folder is appended to the default empty list.
                            opts.Folders.Add(folder);
                        }
                    }
                }
            }
            catch { /* malformed JSON — ignored */ }
        }

        return opts;
    }
}
