using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace AppLib
{
    public static class Utils
    {
        // The message token and the sent message header are encrypted with this passphrase and
        // salt; the server holds the same pair. Scheme as ErpAppWebFragment.EncryptData: AES-256-CBC,
        // key and IV from PBKDF2 (1000 rounds) over the SHA-256 of the passphrase, Base64 text.
        private const string SessionPassphrase = "AppLib.MessageSession";
        private static readonly byte[] SessionSalt = { 77, 83, 71, 83, 69, 83, 83, 78 };

        private static ICryptoTransform CreateSessionTransform(bool encrypt)
        {
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(SessionPassphrase));
            // The first 32 bytes are the key and the next 16 the IV, as two GetBytes calls on one
            // Rfc2898DeriveBytes give them.
            byte[] derived = Rfc2898DeriveBytes.Pbkdf2(key, SessionSalt, 1000, HashAlgorithmName.SHA1, 48);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Key = derived.AsSpan(0, 32).ToArray();
                aes.IV = derived.AsSpan(32, 16).ToArray();
                return encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor();
            }
        }

        public static string EncryptSessionString(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (ICryptoTransform t = CreateSessionTransform(true))
                return Convert.ToBase64String(t.TransformFinalBlock(data, 0, data.Length));
        }

        /// <summary>
        /// Throws on text that is not Base64 or was not encrypted with the session key.
        /// </summary>
        public static string DecryptSessionString(string text)
        {
            byte[] data = Convert.FromBase64String(text);
            using (ICryptoTransform t = CreateSessionTransform(false))
                return Encoding.UTF8.GetString(t.TransformFinalBlock(data, 0, data.Length));
        }

        /// <summary>
        /// The size as shown to users: 512 gives "512 B", 1536 gives "1.5 KB", 5242880 gives "5 MB".
        /// </summary>
        public static string GetFileSizeInWord(long size)
        {
            string[] units = { "B", "KB", "MB", "GB" };
            double value = size;
            int unit = 0;
            while (value >= 1024 && unit < units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
