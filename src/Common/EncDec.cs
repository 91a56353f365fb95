/*
 * Turns password strings into Base64 AES ciphertext and back, deriving the key and IV from a key
 * string with PBKDF2. encrypt and decrypt both get their cipher from Create, so the same key
 * string is needed in both directions.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SiteMonitorE.Common
{
    /// <summary>
    /// Stored passwords: AES with a key derived from the key string, as Base64 text.
    /// </summary>
    public static class EncDec
    {
        private static readonly byte[] salt = Encoding.ASCII.GetBytes("SiteMonitorE");

        public static string encrypt(string clear, string key)
        {
            using (ICryptoTransform t = Create(key).CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(clear);
                return Convert.ToBase64String(t.TransformFinalBlock(data, 0, data.Length));
            }
        }

        public static string decrypt(string cipher, string key)
        {
            // Null or empty input gives an empty string instead of a Base64 or padding error.
            if (string.IsNullOrEmpty(cipher))
            {
                return string.Empty;
            }

            using (ICryptoTransform t = Create(key).CreateDecryptor())
            {
                byte[] data = Convert.FromBase64String(cipher);
                return Encoding.UTF8.GetString(t.TransformFinalBlock(data, 0, data.Length));
            }
        }

        private static Aes Create(string key)
        {
            // A fixed salt and 1000 iterations give the same bytes for the same key string on
            // every call.
            Rfc2898DeriveBytes kd = new Rfc2898DeriveBytes(key, salt, 1000);
            Aes aes = Aes.Create();
            // The first 32 derived bytes form a 256-bit key and the next 16 form the IV. Changing
            // this order or these sizes makes stored values undecryptable.
            aes.Key = kd.GetBytes(32);
            aes.IV = kd.GetBytes(16);
            return aes;
        }
    }
}
