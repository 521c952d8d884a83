/*
 * Encrypts and decrypts monitored-server passwords with AES in CBC mode and PKCS7 padding, using a
 * key read from configuration on every call. Encrypt writes a fresh random IV followed by the
 * ciphertext into one buffer and returns it as base64, and Decrypt splits that buffer back into IV
 * and ciphertext. For example, a 5-byte UTF-8 password pads to one 16-byte block, giving a 32-byte
 * blob and 44 base64 characters.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SQLTaskRunConsoleApp.Shared
{
    /// <summary>
    /// AES-256/CBC helper for protecting monitored-server passwords at rest.
    /// The key lives in appSettings "SqlPlanner.CryptoKey" as a base64-encoded 32-byte value.
    /// The IV is random per value and stored as the first 16 bytes of the cipher blob,
    /// and the whole blob is base64-encoded for storage in a varbinary/nvarchar column.
    /// </summary>
    public static class CryptoHelper
    {
        /// <summary>
        /// Throws when the setting is missing or does not decode to 32 bytes. An invalid base64
        /// value throws a FormatException from Convert.
        /// </summary>
        private static byte[] GetKey()
        {
            string keyB64 = ConfigurationManager.AppSettings["SqlPlanner.CryptoKey"];
            if (string.IsNullOrEmpty(keyB64))
            {
                throw new InvalidOperationException(
                    "Missing appSettings key 'SqlPlanner.CryptoKey'. Generate one with: " +
                    "Convert.ToBase64String(<32 random bytes>).");
            }

            byte[] key = Convert.FromBase64String(keyB64);
            if (key.Length != 32)
            {
                throw new InvalidOperationException("'SqlPlanner.CryptoKey' must decode to exactly 32 bytes (AES-256).");
            }

            return key;
        }

        public static string Encrypt(string plainText)
        {
            // Null is encrypted as an empty string, which still yields an IV plus one padding
            // block.
            if (plainText == null) { plainText = string.Empty; }

            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform enc = aes.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV is written to the stream before the CryptoStream wraps it, so it
                    // precedes the ciphertext unencrypted.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(data, 0, data.Length);
                        cs.FlushFinalBlock();
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherTextBase64)
        {
            // Null or empty input returns an empty string without reading the key.
            if (string.IsNullOrEmpty(cipherTextBase64)) { return string.Empty; }

            byte[] all = Convert.FromBase64String(cipherTextBase64);

            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                int ivLen = aes.BlockSize / 8; // 16 bytes for AES
                byte[] iv = new byte[ivLen];
                // The first 16 bytes are taken as the IV, so a blob shorter than that makes
                // BlockCopy throw.
                Buffer.BlockCopy(all, 0, iv, 0, ivLen);
                aes.IV = iv;

                using (ICryptoTransform dec = aes.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(all, ivLen, all.Length - ivLen))
                using (CryptoStream cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs, Encoding.UTF8))
                {
                    return sr.ReadToEnd();
                }
            }
        }
    }
}
