namespace ElviZo.Contracts.Sources.Sia;

/// <summary>
/// Protocol used by the SIA DC-09 source.
/// </summary>
public enum SiaProtocol
{
    TCP,
    UDP
}

/// <summary>
/// Encryption algorithm used by the SIA DC-09 source.
/// </summary>
public enum SiaEncryptionAlgorithm
{
    None,
    /// <summary>
    /// The suffix is the key length in bits.
    /// </summary>
    AES128,
    AES192,
    AES256
}
