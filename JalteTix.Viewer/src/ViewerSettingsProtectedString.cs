/*
 * Wraps secret settings values for JSON storage with Windows DPAPI, scoped to the current user and
 * mixed with a fixed entropy, and marks encrypted text with a prefix. Unpacking removes the prefix
 * and decrypts the value. Text without the prefix is returned as plain text, and
 * LooksLikeLegacyUnprotected lets callers find such values so they can be saved again in encrypted
 * form.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace JalteTix.Viewer
{
    /// <summary>
    /// Kullanıcı ayarları JSON'da şifre alanları, Windows DPAPI ile aile dışı şifrelenir (aktif Windows oturumu).
    /// Eski düz metin JSON hâlâ okunur; aynı hayatımızda bir kez sonraki kayıt şifreli yazılır.
    /// </summary>
    internal static class ViewerSettingsProtectedString
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("JalteTix/Viewer/v1|secrets");

        private const string Prefix = "D1:";

        /// <summary>
        /// Null or empty input returns null, so nothing is stored. If DPAPI throws, the plain text
        /// itself is returned so the value is not lost.
        /// </summary>
        public static string? PackForJson(string? plain)
        {
            if (string.IsNullOrEmpty(plain))
            {
                return null;
            }

            try
            {
                var raw = Encoding.UTF8.GetBytes(plain);
                var blob = ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser);
                return Prefix + Convert.ToBase64String(blob);
            }
            catch
            {
                return plain;
            }
        }

        public static string? UnpackFromJson(string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
            {
                return null;
            }

            var s = stored.Trim();
            // Text without the prefix is treated as an older plain value and returned trimmed.
            if (!s.StartsWith(Prefix, StringComparison.Ordinal))
            {
                return s;
            }

            // An empty payload, invalid Base64, or a blob this user cannot decrypt, e.g. one
            // written by another account, all return null.
            try
            {
                var b64 = s.Substring(Prefix.Length).Trim();
                if (b64.Length == 0)
                {
                    return null;
                }

                var blob = Convert.FromBase64String(b64);
                var raw = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(raw);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Eski de kalan düz metin (çözülmüş) ayar JSON oluyordu.</summary>
        public static bool LooksLikeLegacyUnprotected(string? fromFile)
        {
            // Any non-blank text without the prefix counts as an older plain value.
            return !string.IsNullOrWhiteSpace(fromFile) && !fromFile.Trim().StartsWith(Prefix, StringComparison.Ordinal);
        }
    }
}
