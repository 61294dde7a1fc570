/*
 * Converts between SiaSourceOptions and the generic SourceDto. The port lives in SourceDto.Port,
 * while protocol, algorithm and key are stored as text entries in the Settings dictionary. Encode
 * writes enum names, which Decode parses back ignoring case.
 */
using System;
using System.Collections.Generic;

namespace ElviZo.Contracts.Sources.Sia
{
    public static class SiaSourceSettingsCodec
    {
        private const string KeyEncryptionKey = "sia.encryptionKey";
        private const string KeyProtocol = "sia.protocol";
        private const string KeyEncryptionAlgorithm = "sia.encryptionAlgorithm";

        public static SiaSourceOptions Decode(SourceDto source)
        {
            // Only SIA receiver sources can be decoded, and the type id is compared ignoring case.
            if (!string.Equals(source.SourceType, "norrelio.plugin.siareceiver", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Expected SiaReceiver, got " + source.SourceType);

            var options = new SiaSourceOptions
            {
                Port = source.Port > 0 ? source.Port : 10002
            };

            if (source.Settings.TryGetValue(KeyEncryptionKey, out var key))
            {
                options.EncryptionKey = key;
            }

            // Missing or unparseable text keeps the option's default: "tcp" parses to TCP, but
            // "xyz" leaves the default TCP in place.
            if (source.Settings.TryGetValue(KeyProtocol, out var protocolText) && Enum.TryParse<SiaProtocol>(protocolText, true, out var protocol))
            {
                options.Protocol = protocol;
            }

            if (source.Settings.TryGetValue(KeyEncryptionAlgorithm, out var algorithmText) && Enum.TryParse<SiaEncryptionAlgorithm>(algorithmText, true, out var algo))
            {
                options.EncryptionAlgorithm = algo;
            }

            return options;
        }

        public static void Encode(SiaSourceOptions opts, SourceDto dto)
        {
            dto.SourceType = "norrelio.plugin.siareceiver";
            dto.Port = opts.Port;
            dto.Settings[KeyProtocol] = opts.Protocol.ToString();
            dto.Settings[KeyEncryptionAlgorithm] = opts.EncryptionAlgorithm.ToString();
            
            // A blank key is removed rather than stored, so a later Decode sees no key instead of
            // whitespace.
            if (!string.IsNullOrWhiteSpace(opts.EncryptionKey)) dto.Settings[KeyEncryptionKey] = opts.EncryptionKey!;
            else dto.Settings.Remove(KeyEncryptionKey);
        }
    }
}
