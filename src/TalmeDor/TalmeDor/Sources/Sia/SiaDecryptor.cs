/*
 * Turns a hex or Base64 SIA payload back into ASCII text with AES-CBC, deriving the AES key from
 * the configured key string. A blank key means no decryption, and the input is returned as is.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TalmeDor.Sources.Sia
{
    /// <summary>
    /// SIA DC-09 decryption service.
    /// Supports AES-CBC with 128, 192 or 256 bit keys.
    /// </summary>
    public static class SiaDecryptor
    {
        public static string Decrypt(string encryptedData, string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return encryptedData;

            var keyBytes = ParseKey(key);
            
            byte[] encryptedBytes;
            // Hex is tried first, so a Base64 string made only of hex digits is read as hex.
            if (IsHex(encryptedData))
            {
                encryptedBytes = HexToBytes(encryptedData);
            }
            else
            {
                encryptedBytes = Convert.FromBase64String(encryptedData);
            }

            // Standard SIA AES-CBC uses a zero IV
            byte[] iv = new byte[16];

            using var aesAlg = Aes.Create();
            aesAlg.Key = keyBytes;
            aesAlg.IV = iv;
            aesAlg.Mode = CipherMode.CBC;
            aesAlg.Padding = PaddingMode.Zeros; // SIA typically uses zero padding

            using var decryptor = aesAlg.CreateDecryptor();
            // The ciphertext must be a whole number of 16-byte blocks, otherwise this call throws
            // a CryptographicException.
            var decryptedBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
            
            // Remove potential trailing null bytes from zero padding
            return System.Text.Encoding.ASCII.GetString(decryptedBytes).TrimEnd('\0');
        }

        /// <summary>
        /// Exactly 32, 48 or 64 hex digits give a 16, 24 or 32 byte key. Any other text is taken as
        /// ASCII and zero-padded or cut to the next AES size. For example, 6 characters give 16
        /// bytes, 20 give 24, and 40 are cut to 32.
        /// </summary>
        private static byte[] ParseKey(string key)
        {
            // Support hex keys (32, 48, or 64 chars) or pad the string
            if ((key.Length == 32 || key.Length == 48 || key.Length == 64) && IsHex(key))
            {
                int len = key.Length / 2;
                var bytes = new byte[len];
                for (int i = 0; i < len; i++)
                    bytes[i] = Convert.ToByte(key.Substring(i * 2, 2), 16);
                return bytes;
            }
            
            var raw = System.Text.Encoding.ASCII.GetBytes(key);
            int keySize = 16; // Default AES-128
            if (raw.Length > 24) keySize = 32;
            else if (raw.Length > 16) keySize = 24;
            
            var suffix = new byte[keySize];
            Array.Copy(raw, suffix, Math.Min(raw.Length, keySize));
            return suffix;
        }

        private static byte[] HexToBytes(string hex)
        {
            int len = hex.Length;
            var bytes = new byte[len / 2];
            for (int i = 0; i < len; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        private static bool IsHex(string s)
        {
            foreach (var c in s)
            {
                // Accepts both letter cases, and an empty string counts as hex.
                if (!(c is >= '0' and <= '9') && !(c is >= 'a' and <= 'f') && !(c is >= 'A' and <= 'F'))
                    return false;
            }
            return true;
        }
    }
}
