/*
 * Defines the protocol and encryption choices and turns a source definition into typed email
 * settings. From reads the codec's editor model and parses the protocol text and both encryption
 * texts as enum names, ignoring case, so "starttls" gives StartTls. Text that names no member
 * falls back field by field: Imap for the protocol, SslTls for the mailbox and StartTls for SMTP.
 */
using ElviZo.Contracts.Sources;
using ElviZo.Contracts.Sources.Email;
using Codec = ElviZo.Contracts.Sources.Email.EmailSourceSettingsCodec;

namespace TalmeDor.Sources.Email;

public enum EmailProtocol
{
    Imap,
    Pop3,
    Smtp,
}

public enum EmailEncryption
{
    None,
    SslTls,
    StartTls,
}

/// <summary>
/// An email source's settings as the adapter uses them, read from the codec's keys with the
/// codec's defaults; the mailbox server is the source's HostOrUrl and Port (993 when unset).
/// </summary>
public sealed class EmailClientSourceOptions
{
    public EmailProtocol Protocol { get; init; }
    public string Host { get; init; } = "";
    public int Port { get; init; }
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public EmailEncryption Encryption { get; init; }
    public string SmtpHost { get; init; } = "";
    public int SmtpPort { get; init; }
    public EmailEncryption SmtpEncryption { get; init; }
    public bool SkipCertificateValidation { get; init; }
    public bool DeleteAfterRead { get; init; }
    /// <summary>Never negative (it is a delay).</summary>
    public int PollIntervalMs { get; init; }
    public bool PollEnabled { get; init; }

    /// <summary>
    /// Host, port, credentials, SMTP host and port and the flags are copied unchanged, except that
    /// a null host becomes empty; a negative poll interval such as -500 becomes 0.
    /// </summary>
    public static EmailClientSourceOptions From(SourceDto source)
    {
        var m = Codec.ToEditorModel(source);
        // Numeric text parses too, so "1" gives Pop3 for the protocol.
        static T Parse<T>(string text, T fallback) where T : struct, Enum => Enum.TryParse<T>(text, true, out var v) ? v : fallback;
        return new EmailClientSourceOptions
        {
            Protocol = Parse(m.Protocol, EmailProtocol.Imap),
            Host = m.HostOrUrl ?? "",
            Port = m.Port,
            Username = m.Username,
            Password = m.Password,
            Encryption = Parse(m.Encryption, EmailEncryption.SslTls),
            SmtpHost = m.SmtpHost,
            SmtpPort = m.SmtpPort,
            SmtpEncryption = Parse(m.SmtpEncryption, EmailEncryption.StartTls),
            SkipCertificateValidation = m.SkipCertificateValidation,
            DeleteAfterRead = m.DeleteAfterRead,
            PollIntervalMs = Math.Max(0, m.PollIntervalMs),
            PollEnabled = m.PollEnabled,
        };
    }
}
