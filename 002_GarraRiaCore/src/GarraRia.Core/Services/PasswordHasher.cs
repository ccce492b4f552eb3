using GarraRia.Core.Native;

namespace GarraRia.Core.Services
{
    /// <summary>Salted PBKDF2 hashes of passwords and PINs, made and checked by the native core.</summary>
    public static class PasswordHasher
    {
        public static string Hash(string secret) => ElletorNative.PasswordHash(secret);

        /// <summary>False for a null or empty stored hash (no password or PIN set).</summary>
        public static bool Verify(string secret, string stored)
            => !string.IsNullOrEmpty(stored) && ElletorNative.PasswordVerify(secret, stored);
    }
}
