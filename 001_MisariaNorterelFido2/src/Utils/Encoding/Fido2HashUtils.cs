/*
 * Hashes UTF-8 text or raw bytes with SHA-256 and returns null for null input.
 */
using System.Security.Cryptography;

namespace Misaria.Norterel.Fido2.Utils.Encoding
{
    public static class Fido2HashUtils
    {
        private static SHA256 sha256 = new SHA256CryptoServiceProvider();

        public static byte[] StringToHash(string str)
        {
            if (str == null) { return null; }
            return BytesToHash(System.Text.Encoding.UTF8.GetBytes(str));
        }

        public static byte[] BytesToHash(byte[] bytes)
        {
            if (bytes == null) { return null; }
            // One SHA256 instance is shared by all callers. The lock serializes ComputeHash
            // because a single hash object must not be used by two threads at once.
            lock (sha256)
            {
                return sha256.ComputeHash(bytes);
            }
        }
    }
}
