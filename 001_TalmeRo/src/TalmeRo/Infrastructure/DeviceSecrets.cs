using System;
using System.Security.Cryptography;
using System.Text;

namespace GarraRia.Infrastructure
{
    /// <summary>Keeping device-level secrets (for example the card terminal token) out of plain text in the data folder.
    /// ProtectedData uses the key of the current Windows account — the stored value is useless when copied elsewhere.</summary>
    public static class DeviceSecrets
    {
        /// <summary>
        /// Must stay unchanged. Values protected with other entropy can no longer be read, and
        /// Unprotect then returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TalmeRo device secret");

        /// <summary>Stored form of a secret: base64 of the encrypted bytes; null or empty stays null.</summary>
        public static string Protect(string secret)
        {
            if (string.IsNullOrEmpty(secret)) return null;
            // CurrentUser scope means only the same Windows account can decrypt the value.
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>Readable secret, null when the stored value cannot be read (another account or a moved file).</summary>
        public static string Unprotect(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return null;
            // Bad base64 and values from another account both end in the catch. Callers get null,
            // as if nothing were stored.
            try
            {
                var bytes = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception ex)
            {
                Log.Error("Read device secret", ex);
                return null;
            }
        }
    }
}
