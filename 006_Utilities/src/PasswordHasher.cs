/*
 * Turns a password into a salted PBKDF2 record and checks a password against such a record. Hash
 * draws a random salt, derives a key with a fixed iteration count, and joins the count, salt and
 * key into one colon-separated string. Verify splits that string, reuses its count and salt,
 * derives a key of the stored length and compares the two arrays.
 */
using System;

namespace Utilities
{
    public sealed class PasswordHasher
    {
        public const int SaltLength = 24;
        public const int HashLength = 24;
        public const int IterationCount = 100000;
        public const int VersionZero = 0;
        public const int VersionOne = 1;
        public const int VersionTwo = 2;

        public PasswordHasher()
        {
        }

        public static string Hash(string password)
        {
            var provider = new System.Security.Cryptography.RNGCryptoServiceProvider();
            var salt = new byte[SaltLength];
            provider.GetBytes(salt);
            var hash = DeriveBytes(password, salt, IterationCount, HashLength);
            // Stored form is "iterations:salt:hash", e.g. "100000:" followed by two 32-character
            // Base64 strings, since 24 bytes encode to 32 characters; Verify reads these three
            // fields back in this order.
            return IterationCount + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public static bool Verify(string password, string correctHash)
        {
            var separators = new char[] { ':' };
            var fields = correctHash.Split(separators);
            // A record without three colon-separated fields, or with a non-numeric count or bad
            // Base64, makes this line or the next two throw instead of returning false.
            var iterations = int.Parse(fields[0]);
            var salt = Convert.FromBase64String(fields[1]);
            var storedHash = Convert.FromBase64String(fields[2]);
            var derivedHash = DeriveBytes(password, salt, iterations, storedHash.Length);
            return SlowEquals(storedHash, derivedHash);
        }

        private static bool SlowEquals(byte[] first, byte[] second)
        {
            // Differing lengths already set bits here. The loop then runs over the shorter array
            // without exiting early, so the result is true only when length and content are both
            // equal.
            var difference = (uint)(first.Length ^ second.Length);
            for (var i = 0; i < first.Length && i < second.Length; i++)
            {
                difference |= (uint)(first[i] ^ second[i]);
            }
            return difference == 0;
        }

        private static byte[] DeriveBytes(string password, byte[] salt, int iterations, int outputBytes)
        {
            var pbkdf2 = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt);
            pbkdf2.IterationCount = iterations;
            return pbkdf2.GetBytes(outputBytes);
        }
    }
}
