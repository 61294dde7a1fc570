/*
 * Encrypts ASCII text with AES in CBC mode and returns the ciphertext as uppercase hex, or returns
 * the text unchanged when the key is blank. ParseKey turns the key string into 16, 24 or 32 key
 * bytes, and IsHex decides whether the key is read as hex digits or as raw ASCII.
 */
using System;
using System.Security.Cryptography;

namespace TalmeDor.Sources.Sia;

public static class SiaEncryptor
{
    public static string Encrypt(string plainText, string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return plainText;

        var keyBytes = ParseKey(key);
        var data = System.Text.Encoding.ASCII.GetBytes(plainText);

        var iv = new byte[16]; 

        using var aes = Aes.Create();
        aes.Key = keyBytes;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.Zeros;

        using var encryptor = aes.CreateEncryptor();
        var result = encryptor.TransformFinalBlock(data, 0, data.Length);

        return Convert.ToHexString(result);
    }

    private static byte[] ParseKey(string key)
    {
        // A key of 32, 48 or 64 characters that are all hex is read two digits per byte, which
        // gives a 16, 24 or 32 byte key.
        if ((key.Length == 32 || key.Length == 48 || key.Length == 64) && IsHex(key))
        {
            var bytes = new byte[key.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(key.Substring(i * 2, 2), 16);
            return bytes;
        }

        var raw = System.Text.Encoding.ASCII.GetBytes(key);
        // Any other key is taken as ASCII bytes and sized to the smallest AES length that holds
        // it: a 20-character key becomes 24 bytes ending in four zeros, and a 40-character key
        // keeps only its first 32.
        int bits = 16;
        if (raw.Length > 24) bits = 32;
        else if (raw.Length > 16) bits = 24;

        var truncated = new byte[bits];
        Array.Copy(raw, truncated, Math.Min(raw.Length, bits));
        return truncated;
    }

    private static bool IsHex(string s)
    {
        foreach (char c in s)
        {
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                return false;
        }
        return true;
    }
}
