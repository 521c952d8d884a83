/*
 * Encrypts and decrypts strings with AES-256 in CBC mode under a key read from appSettings,
 * producing Base64 text that carries its own random IV. Encrypt writes the 16-byte IV followed by
 * the ciphertext into one buffer, and Decrypt splits that buffer back apart, so both must keep the
 * same layout and key.
 */
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MySQLBackupWebApp.Shared
{
    /// <summary>
    /// Symmetric encryption for credentials stored in this app's own database
    /// (e.g. MonitoredServer.EncryptedPassword).
    /// </summary>
    public static class CryptoHelper
    {
        // appSettings key: "SqlPlanner.CryptoKey" = Convert.ToBase64String(<32 random bytes>)
        private static byte[] GetKey()
        {
            // The key is read again on every call, so changing the setting affects later calls; a
            // value that is not valid Base64 makes FromBase64String throw FormatException.
            string b64 = ConfigurationManager.AppSettings["SqlPlanner.CryptoKey"];
            if (string.IsNullOrEmpty(b64))
                throw new InvalidOperationException(
                    "Missing appSettings key 'SqlPlanner.CryptoKey'. Generate one with: Convert.ToBase64String(<32 random bytes>).");
            byte[] k = Convert.FromBase64String(b64);
            if (k.Length != 32)
                throw new InvalidOperationException("'SqlPlanner.CryptoKey' must decode to exactly 32 bytes (AES-256).");
            return k;
        }

        /// <summary>AES-256-CBC with a random IV; IV is prepended to the ciphertext, whole thing Base64'd.</summary>
        public static string Encrypt(string plainText)
        {
            // Null is treated as empty, so it encrypts to the IV plus one padding block (32 bytes,
            // 44 Base64 chars) and decrypts back to an empty string, not null.
            if (plainText == null) plainText = string.Empty;
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                // A fresh IV per call means equal inputs give different outputs.
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (ICryptoTransform enc = aes.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    // The IV goes first, unencrypted, so Decrypt can read it back from the front
                    // of the buffer.
                    ms.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(plainText);
                        cs.Write(bytes, 0, bytes.Length);
                        // FlushFinalBlock writes the padded last block before ms is read; e.g. 20
                        // UTF-8 bytes pad to 32, giving 16 + 32 = 48 bytes, or 64 Base64 chars.
                        cs.FlushFinalBlock();
                    }
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public static string Decrypt(string cipherTextBase64)
        {
            // Null or empty input returns an empty string instead of throwing.
            if (string.IsNullOrEmpty(cipherTextBase64)) return string.Empty;
            byte[] all = Convert.FromBase64String(cipherTextBase64);

            using (Aes aes = Aes.Create())
            {
                aes.Key = GetKey();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                // First BlockSize bytes (16) = IV
                int ivLen = aes.BlockSize / 8;
                byte[] iv = new byte[ivLen];
                Buffer.BlockCopy(all, 0, iv, 0, ivLen);
                aes.IV = iv;

                // The bytes after the IV are the ciphertext; a wrong key usually surfaces as a
                // CryptographicException from the padding check during ReadToEnd.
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
