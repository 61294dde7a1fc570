namespace ElviZo.Contracts.Sources.Email;

/// <summary>
/// The shape the email editor binds to; EmailSourceSettingsCodec converts it to and from a
/// SourceDto. Protocol and encryption are kept as the names the editor lists.
/// </summary>
public sealed class EmailSourceEditorModel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? HostOrUrl { get; set; }
    public int Port { get; set; } = 993;
    public string? Notes { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Protocol { get; set; } = "Imap";
    public string Encryption { get; set; } = "SslTls";
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public string SmtpEncryption { get; set; } = "StartTls";
    public bool SkipCertificateValidation { get; set; }
    public bool DeleteAfterRead { get; set; }
    public int PollIntervalMs { get; set; } = 30000;
    public bool PollEnabled { get; set; } = true;

    /// <summary>Setting keys the codec does not know, kept through a load and save.</summary>
    public Dictionary<string, string>? ExtraSettings { get; set; }
}
