/*
 * Holds the SIA listener settings with their defaults: port 10002, TCP, and no encryption.
 * UseEncryption is true only when an algorithm is chosen and the key is not blank.
 */
namespace ElviZo.Contracts.Sources.Sia
{
    public sealed class SiaSourceOptions
    {
        public int Port { get; set; } = 10002;
        public SiaProtocol Protocol { get; set; } = SiaProtocol.TCP;
        public SiaEncryptionAlgorithm EncryptionAlgorithm { get; set; } = SiaEncryptionAlgorithm.None;
        public string? EncryptionKey { get; set; }

        public bool UseEncryption => EncryptionAlgorithm != SiaEncryptionAlgorithm.None && !string.IsNullOrWhiteSpace(EncryptionKey);
    }
}
