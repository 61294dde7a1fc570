/*
 * Maps between the generic SourceDto, whose email options live as strings in its Settings
 * dictionary, and the typed EmailSourceEditorModel, in both directions. ToEditorModel parses each
 * known key with a fallback default and moves every other key into ExtraSettings. ToSourceDto
 * writes those extras back and then the known keys, so a load-edit-save round trip keeps unrelated
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElviZo.Contracts.Sources.Email;

/// <summary>
/// Well-known settings keys for EmailClient sources.
/// Values are stored as strings in the generic <see cref="SourceDto.Settings"/> dictionary.
/// </summary>
public static class EmailSourceSettingsCodec
{
    public const string UsernameKey  = "email.username";
    public const string PasswordKey  = "email.password";
    public const string ProtocolKey  = "email.protocol";
    public const string EncryptionKey = "email.encryption";
    public const string SmtpHostKey  = "email.smtpHost";
    public const string SmtpPortKey  = "email.smtpPort";
    public const string SmtpEncryptionKey = "email.smtpEncryption";
    public const string SkipCertificateValidationKey = "email.skipCertificateValidation";
    public const string DeleteAfterReadKey = "email.deleteAfterRead";
    public const string PollIntervalMsKey = "email.pollIntervalMs";
    public const string PollEnabledKey = "email.pollEnabled";

    /// <summary>
    /// Converts a generic <see cref="SourceDto"/> (source_type = "norrelio.plugin.emailclient")
    /// into an editor model.
    /// </summary>
    public static EmailSourceEditorModel ToEditorModel(SourceDto source)
    {
        if (source == null)
            throw new ArgumentNullException(nameof(source));

        // The comparison is exact and case-sensitive, so any other casing of the type string is
        // rejected.
        if (source.SourceType != "norrelio.plugin.emailclient")
            throw new InvalidOperationException(
                $"Source '{source.Name}' is not an EmailClient source.");

        // Lookups use the comparer of the stored dictionary. Only this fallback is
        // case-insensitive, and with it every field takes its default.
        var s = source.Settings ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // A Port of zero or below becomes 993, while SmtpPort and PollIntervalMs fall back only
        // when the key is missing or unparsable.
        return new EmailSourceEditorModel
        {
            Id          = source.Id,
            Name        = source.Name,
            Enabled     = source.Enabled,
            HostOrUrl   = source.HostOrUrl,
            Port        = source.Port > 0 ? source.Port : 993,
            Notes       = source.Notes,

            Username    = GetStr(s, UsernameKey),
            Password    = GetStr(s, PasswordKey),
            Protocol    = GetStr(s, ProtocolKey,  "Imap"),
            Encryption  = GetStr(s, EncryptionKey, "SslTls"),
            SmtpHost    = GetStr(s, SmtpHostKey),
            SmtpPort    = GetInt(s, SmtpPortKey, 587),
            SmtpEncryption = GetStr(s, SmtpEncryptionKey, "StartTls"),
            SkipCertificateValidation = GetBool(s, SkipCertificateValidationKey, false),
            DeleteAfterRead = GetBool(s, DeleteAfterReadKey, false),
            PollIntervalMs = GetInt(s, PollIntervalMsKey, 30000),
            PollEnabled    = GetBool(s, PollEnabledKey,    true),

            ExtraSettings = CopyExtraSettings(s)
        };
    }

    /// <summary>
    /// Applies editor model values back into a <see cref="SourceDto"/>.
    /// If <paramref name="target"/> is null, a new one is created.
    /// </summary>
    public static SourceDto ToSourceDto(EmailSourceEditorModel model, SourceDto? target = null)
    {
        if (model == null)
            throw new ArgumentNullException(nameof(model));

        // When a target is passed it is mutated in place and returned, not copied.
        var dto = target ?? new SourceDto();

        dto.Id          = model.Id;
        dto.Name        = model.Name;
        dto.SourceType  = "norrelio.plugin.emailclient";
        dto.Enabled     = model.Enabled;
        // Only HostOrUrl is trimmed; Name and Id are copied as given.
        dto.HostOrUrl   = model.HostOrUrl?.Trim() ?? string.Empty;
        dto.Port        = model.Port;
        dto.Notes       = model.Notes ?? string.Empty;

        // Merge email settings on top of existing extras
        var settings = model.ExtraSettings == null
            ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(model.ExtraSettings, StringComparer.OrdinalIgnoreCase);

        // Extras are copied first and the known keys are written over them, so a known key left in
        // ExtraSettings never overrides the model field.
        settings[UsernameKey]  = model.Username ?? string.Empty;
        settings[PasswordKey]  = model.Password ?? string.Empty;
        settings[ProtocolKey]  = model.Protocol ?? "Imap";
        settings[EncryptionKey] = model.Encryption ?? "SslTls";
        settings[SmtpHostKey]  = model.SmtpHost ?? string.Empty;
        settings[SmtpPortKey]  = model.SmtpPort.ToString();
        settings[SmtpEncryptionKey] = model.SmtpEncryption ?? "StartTls";
        // bool.ToString yields "True" or "False", which GetBool reads back through bool.TryParse.
        settings[SkipCertificateValidationKey] = model.SkipCertificateValidation.ToString();
        settings[DeleteAfterReadKey] = model.DeleteAfterRead.ToString();
        settings[PollIntervalMsKey] = model.PollIntervalMs.ToString();
        settings[PollEnabledKey]    = model.PollEnabled.ToString();

        // The whole Settings dictionary is replaced. Keys on the target that are absent from
        // ExtraSettings and the known list are dropped.
        dto.Settings = settings;

        return dto;
    }

    // --- Helpers ---

    private static string GetStr(IDictionary<string, string> settings, string key, string defaultValue = "")
        => settings.TryGetValue(key, out var v) ? v : defaultValue;

    /// <summary>
    /// A missing key or a value such as "abc" yields the default, while "587" yields 587.
    /// </summary>
    private static int GetInt(IDictionary<string, string> settings, string key, int defaultValue)
        => settings.TryGetValue(key, out var v) && int.TryParse(v, out var n) ? n : defaultValue;

    /// <summary>
    /// bool.TryParse accepts "true" in any casing but not "1", so "1" falls back to the default.
    /// </summary>
    private static bool GetBool(IDictionary<string, string> settings, string key, bool defaultValue)
        => settings.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : defaultValue;

    private static Dictionary<string, string> CopyExtraSettings(IDictionary<string, string> settings)
    {
        var knownKeys = new[]
        {
            UsernameKey, PasswordKey, ProtocolKey, EncryptionKey, SmtpHostKey, SmtpPortKey,
            SmtpEncryptionKey, SkipCertificateValidationKey, DeleteAfterReadKey, PollIntervalMsKey, PollEnabledKey
        };
        // Known keys are filtered case-insensitively. If the source dictionary is case-sensitive
        // and holds two keys differing only in case, ToDictionary throws ArgumentException.
        return settings
            .Where(kv => !knownKeys.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(k => k.Key, v => v.Value, StringComparer.OrdinalIgnoreCase);
    }
}
