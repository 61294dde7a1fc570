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
            if (!string.Equals(source.SourceType, "norrelio.plugin.siareceiver", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Expected SiaReceiver, got " + source.SourceType);

            var options = new SiaSourceOptions
            {
                Port = source.Port > 0 ? source.Port : 10002
            };

            if (source.Settings.TryGetValue(KeyEncryptionKey, out var v))
            {
                options.EncryptionKey = v;
            }

            if (source.Settings.TryGetValue(KeyProtocol, out var v2) && Enum.TryParse<SiaProtocol>(v2, true, out var protocol))
            {
                options.Protocol = protocol;
            }

            if (source.Settings.TryGetValue(KeyEncryptionAlgorithm, out var v3) && Enum.TryParse<SiaEncryptionAlgorithm>(v3, true, out var algo))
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
            
            if (!string.IsNullOrWhiteSpace(opts.EncryptionKey)) dto.Settings[KeyEncryptionKey] = opts.EncryptionKey!;
            else dto.Settings.Remove(KeyEncryptionKey);
        }
    }
}
