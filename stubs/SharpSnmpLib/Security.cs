// Stand-in for the Lextm.SharpSnmpLib library (not served): SNMP v3 user-based security (USM)
// for the protocols the SNMP parts offer: keys from passwords localized to an engine (RFC 3414),
// HMAC authentication (MD5, SHA-1, SHA-2) and DES or AES privacy.
using System.Security.Cryptography;

namespace Lextm.SharpSnmpLib.Security;

public interface IAuthenticationProvider
{
    /// <summary>Length of the digest in a message; 0 means no authentication.</summary>
    int DigestLength { get; }

    /// <summary>A password's key localized to the engine (RFC 3414 password-to-key, then localization).</summary>
    byte[] LocalizeKey(OctetString password, byte[] engineId);

    /// <summary>The message's truncated HMAC under the user's localized key.</summary>
    byte[] ComputeDigest(byte[] message, byte[] engineId);
}

public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
{
    public static readonly DefaultAuthenticationProvider Instance = new();
    public int DigestLength => 0;
    public byte[] LocalizeKey(OctetString password, byte[] engineId) => [];
    public byte[] ComputeDigest(byte[] message, byte[] engineId) => [];
}

public abstract class HashAuthenticationProvider(OctetString phrase, HashAlgorithmName algorithm, int digestLength) : IAuthenticationProvider
{
    private readonly Dictionary<string, byte[]> _keys = new();

    public int DigestLength => digestLength;
    internal HashAlgorithmName Algorithm => algorithm;

    public byte[] LocalizeKey(OctetString password, byte[] engineId)
    {
        var cacheKey = Convert.ToHexString(password.Content) + "/" + Convert.ToHexString(engineId);
        lock (_keys)
        {
            if (_keys.TryGetValue(cacheKey, out var cached)) return cached;
            using var hash = IncrementalHash.CreateHash(algorithm);
            var text = password.Content;
            var block = new byte[64];
            for (long done = 0; done < 1048576; done += 64)
            {
                for (var i = 0; i < 64; i++) block[i] = text[(int)((done + i) % text.Length)];
                hash.AppendData(block);
            }
            var ku = hash.GetHashAndReset();
            hash.AppendData([.. ku, .. engineId, .. ku]);
            return _keys[cacheKey] = hash.GetHashAndReset();
        }
    }

    public byte[] ComputeDigest(byte[] message, byte[] engineId)
    {
        using var hmac = IncrementalHash.CreateHMAC(algorithm, LocalizeKey(phrase, engineId));
        hmac.AppendData(message);
        return hmac.GetHashAndReset()[..digestLength];
    }
}

public sealed class MD5AuthenticationProvider(OctetString phrase) : HashAuthenticationProvider(phrase, HashAlgorithmName.MD5, 12);
public sealed class SHA1AuthenticationProvider(OctetString phrase) : HashAuthenticationProvider(phrase, HashAlgorithmName.SHA1, 12);
public sealed class SHA256AuthenticationProvider(OctetString phrase) : HashAuthenticationProvider(phrase, HashAlgorithmName.SHA256, 24);
public sealed class SHA384AuthenticationProvider(OctetString phrase) : HashAuthenticationProvider(phrase, HashAlgorithmName.SHA384, 32);
public sealed class SHA512AuthenticationProvider(OctetString phrase) : HashAuthenticationProvider(phrase, HashAlgorithmName.SHA512, 48);

public interface IPrivacyProvider
{
    IAuthenticationProvider AuthenticationProvider { get; }

    /// <summary>Whether scoped PDUs are encrypted (authPriv).</summary>
    bool Encrypts { get; }

    byte[] Encrypt(byte[] plain, byte[] engineId, int boots, int time, out byte[] privacyParameters);
    byte[] Decrypt(byte[] cipher, byte[] engineId, int boots, int time, byte[] privacyParameters);
}

/// <summary>No privacy: noAuthNoPriv or authNoPriv, by the authentication provider.</summary>
public sealed class DefaultPrivacyProvider(IAuthenticationProvider auth) : IPrivacyProvider
{
    public IAuthenticationProvider AuthenticationProvider => auth;
    public bool Encrypts => false;
    public byte[] Encrypt(byte[] plain, byte[] engineId, int boots, int time, out byte[] privacyParameters) => (privacyParameters = [], plain).plain;
    public byte[] Decrypt(byte[] cipher, byte[] engineId, int boots, int time, byte[] privacyParameters) => cipher;
}

/// <summary>CBC-DES (RFC 3414): the first 8 bytes of the localized key, IV from its last 8 and the salt.</summary>
public sealed class DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : IPrivacyProvider
{
    private static int _salt = Random.Shared.Next();
    public IAuthenticationProvider AuthenticationProvider => auth;
    public bool Encrypts => true;

    public byte[] Encrypt(byte[] plain, byte[] engineId, int boots, int time, out byte[] privacyParameters)
    {
        var key = auth.LocalizeKey(phrase, engineId);
        privacyParameters = [.. BigEndian(boots), .. BigEndian(Interlocked.Increment(ref _salt))];
        using var des = DES.Create();
        des.Key = key[..8];
        var padded = new byte[(plain.Length + 7) / 8 * 8];
        plain.CopyTo(padded, 0);
        return des.EncryptCbc(padded, Xor(key[8..16], privacyParameters), PaddingMode.None);
    }

    public byte[] Decrypt(byte[] cipher, byte[] engineId, int boots, int time, byte[] privacyParameters)
    {
        var key = auth.LocalizeKey(phrase, engineId);
        using var des = DES.Create();
        des.Key = key[..8];
        return des.DecryptCbc(cipher, Xor(key[8..16], privacyParameters), PaddingMode.None);
    }

    private static byte[] Xor(byte[] a, byte[] b) => a.Zip(b, (x, y) => (byte)(x ^ y)).ToArray();
    internal static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];
}

/// <summary>CFB-128 AES (RFC 3826); a key longer than the localized key is extended by hashing it (Blumenthal).</summary>
public abstract class AesPrivacyProviderBase(OctetString phrase, IAuthenticationProvider auth, int keyLength) : IPrivacyProvider
{
    public IAuthenticationProvider AuthenticationProvider => auth;
    public bool Encrypts => true;

    private byte[] Key(byte[] engineId)
    {
        var key = auth.LocalizeKey(phrase, engineId);
        while (key.Length < keyLength)
        {
            using var hash = IncrementalHash.CreateHash(((HashAuthenticationProvider)auth).Algorithm);
            hash.AppendData(key);
            var extension = hash.GetHashAndReset();
            key = [.. key, .. extension];
        }
        return key[..keyLength];
    }

    public byte[] Encrypt(byte[] plain, byte[] engineId, int boots, int time, out byte[] privacyParameters)
    {
        privacyParameters = RandomNumberGenerator.GetBytes(8);
        return Cfb(plain, engineId, boots, time, privacyParameters, encrypt: true);
    }

    public byte[] Decrypt(byte[] cipher, byte[] engineId, int boots, int time, byte[] privacyParameters) =>
        Cfb(cipher, engineId, boots, time, privacyParameters, encrypt: false);

    private byte[] Cfb(byte[] data, byte[] engineId, int boots, int time, byte[] salt, bool encrypt)
    {
        using var aes = Aes.Create();
        aes.Key = Key(engineId);
        byte[] iv = [.. DESPrivacyProvider.BigEndian(boots), .. DESPrivacyProvider.BigEndian(time), .. salt];
        var padded = new byte[(data.Length + 15) / 16 * 16];
        data.CopyTo(padded, 0);
        var result = encrypt ? aes.EncryptCfb(padded, iv, PaddingMode.None, 128) : aes.DecryptCfb(padded, iv, PaddingMode.None, 128);
        return result[..data.Length];
    }
}

public sealed class AESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : AesPrivacyProviderBase(phrase, auth, 16);
public sealed class AES192PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : AesPrivacyProviderBase(phrase, auth, 24);
public sealed class AES256PrivacyProvider(OctetString phrase, IAuthenticationProvider auth) : AesPrivacyProviderBase(phrase, auth, 32);

public sealed class UserRegistry
{
    private readonly Dictionary<OctetString, IPrivacyProvider> _users = new();
    public void Add(OctetString userName, IPrivacyProvider privacy) => _users[userName] = privacy;
    public IPrivacyProvider? Find(OctetString userName) => _users.GetValueOrDefault(userName);
}
