/*
 * Converts SIA Agent connector settings to and from the generic SourceDto, storing each option as
 * a string in its Settings dictionary under a "siaAgent." key. Decode starts from the option
 * defaults and overrides each one only when its key is present and parses, raising numeric values
 * to fixed minimums. Encode writes every option back, and stores the encryption key only when it
 * is not blank.
 */
using System;
using System.Collections.Generic;
using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Sources.Sia;

/// <summary>
/// Settings for the SIA Agent connector.
/// </summary>
public sealed class SiaAgentSourceOptions
{
    /// <summary>
    /// These defaults are what Decode keeps for any setting that is missing or fails to parse.
    /// </summary>
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 10002;
    public SiaProtocol Protocol { get; set; } = SiaProtocol.TCP;
    public SiaAgentConnectionMode ConnectionMode { get; set; } = SiaAgentConnectionMode.Persistent;
    public SiaEncryptionAlgorithm EncryptionAlgorithm { get; set; } = SiaEncryptionAlgorithm.None;
    public string? EncryptionKey { get; set; }
    public int QueueLimit { get; set; } = 50;
    public int RetryIntervalMs { get; set; } = 5000;
    public int MessageTimeoutMs { get; set; } = 30000;

    // Helper property for logic that only checks if encryption is enabled
    public bool UseEncryption => EncryptionAlgorithm != SiaEncryptionAlgorithm.None && !string.IsNullOrWhiteSpace(EncryptionKey);
}

public static class SiaAgentSourceSettingsCodec
{
    /// <summary>
    /// These key strings are the stored format, so renaming one makes Decode ignore values saved
    /// under the old name.
    /// </summary>
    private const string KeyProtocol = "siaAgent.protocol";
    private const string KeyConnectionMode = "siaAgent.connectionMode";
    private const string KeyEncryptionAlgorithm = "siaAgent.encryptionAlgorithm";
    private const string KeyEncryptionKey = "siaAgent.encryptionKey";
    private const string KeyQueueLimit = "siaAgent.queueLimit";
    private const string KeyRetryInterval = "siaAgent.retryIntervalMs";
    private const string KeyMessageTimeout = "siaAgent.messageTimeoutMs";

    public static SiaAgentSourceOptions Decode(SourceDto source)
    {
        // The type check ignores case, so "Norrelio.Plugin.SiaAgent" is accepted too; any other
        // type throws.
        if (!string.Equals(source.SourceType, "norrelio.plugin.siaagent", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException($"Expected SiaAgent, got {source.SourceType}");
        var opt = new SiaAgentSourceOptions
        {
            Host = source.HostOrUrl ?? "127.0.0.1",
            Port = source.Port > 0 ? source.Port : 10002
        };

        // Enum names match without regard to case, so "tcp" yields SiaProtocol.TCP. A name that
        // does not parse leaves the default in place.
        if (source.Settings.TryGetValue(KeyProtocol, out var p) && Enum.TryParse<SiaProtocol>(p, true, out var proto)) opt.Protocol = proto;
        if (source.Settings.TryGetValue(KeyConnectionMode, out var c) && Enum.TryParse<SiaAgentConnectionMode>(c, true, out var mode)) opt.ConnectionMode = mode;
        if (source.Settings.TryGetValue(KeyEncryptionAlgorithm, out var e) && Enum.TryParse<SiaEncryptionAlgorithm>(e, true, out var algo)) opt.EncryptionAlgorithm = algo;
        // The key is taken exactly as stored, with no trimming.
        if (source.Settings.TryGetValue(KeyEncryptionKey, out var k)) opt.EncryptionKey = k;
        // The floors are a queue limit of 1, a retry interval of 500 ms and a timeout of 1000 ms.
        // For the retry interval, "200" decodes as 500, while "abc" keeps the default 5000.
        if (source.Settings.TryGetValue(KeyQueueLimit, out var ql) && int.TryParse(ql, out var qlVal)) opt.QueueLimit = Math.Max(1, qlVal);
        if (source.Settings.TryGetValue(KeyRetryInterval, out var ri) && int.TryParse(ri, out var riVal)) opt.RetryIntervalMs = Math.Max(500, riVal);
        if (source.Settings.TryGetValue(KeyMessageTimeout, out var mt) && int.TryParse(mt, out var mtVal)) opt.MessageTimeoutMs = Math.Max(1000, mtVal);

        return opt;
    }

    /// <summary>
    /// Overwrites the type, host and port already on dto and adds or replaces its own settings
    /// entries. Other entries in Settings are left untouched.
    /// </summary>
    public static void Encode(SiaAgentSourceOptions opts, SourceDto dto)
    {
        dto.SourceType = "norrelio.plugin.siaagent";
        dto.HostOrUrl = opts.Host;
        dto.Port = opts.Port;
        // Enums are stored by name, which is the form Decode parses back.
        dto.Settings[KeyProtocol] = opts.Protocol.ToString();
        dto.Settings[KeyConnectionMode] = opts.ConnectionMode.ToString();
        dto.Settings[KeyEncryptionAlgorithm] = opts.EncryptionAlgorithm.ToString();
        dto.Settings[KeyQueueLimit] = opts.QueueLimit.ToString();
        dto.Settings[KeyRetryInterval] = opts.RetryIntervalMs.ToString();
        dto.Settings[KeyMessageTimeout] = opts.MessageTimeoutMs.ToString();
        // Removing the entry for a blank key makes Decode return a null key rather than a
        // whitespace one.
        if (!string.IsNullOrWhiteSpace(opts.EncryptionKey)) dto.Settings[KeyEncryptionKey] = opts.EncryptionKey!;
        else dto.Settings.Remove(KeyEncryptionKey);
    }
}
