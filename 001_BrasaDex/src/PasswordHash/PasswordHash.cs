/*
 * Creates and checks salted PBKDF2 password hashes stored as one colon-separated string.
 * CreateHash draws a random salt and writes iterations, salt and hash. ValidatePassword splits
 * that string and derives a hash from the candidate password using the stored salt and iteration
 * count, then compares the two with SlowEquals.
 */
namespace PasswordHash
{
    using MelbeRa;
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// A simple class for creating PBKDF2 password hashes
    /// </summary>
    public class PasswordHash
    {
        public const int SALT_BYTE_SIZE  = 24;
        public const int HASH_BYTE_SIZE  = 24;
        public const int PBKDF2_ITERATIONS = 100000;

        /// <summary>
        /// Positions of the three parts after splitting a stored hash on ':'.
        /// </summary>
        public const int ITERATION_INDEX = 0;
        public const int SALT_INDEX      = 1;
        public const int PBKDF2_INDEX    = 2;
        
        public static string CreateHash(string password)
        {
            // Generate a random salt
            RNGCryptoServiceProvider csprng = new RNGCryptoServiceProvider();
            byte[] salt = new byte[SALT_BYTE_SIZE];
            csprng.GetBytes(salt);

            // Hash the password and encode the parameters
            byte[] hash = PBKDF2(password, salt, PBKDF2_ITERATIONS, HASH_BYTE_SIZE);
            // Stored format is "iterations:salt:hash"; 24 bytes encode to 32 Base64 characters, so
            // a default hash reads "100000:" plus 32 chars, ":", 32 chars.
            return PBKDF2_ITERATIONS + ":" +
                Convert.ToBase64String(salt) + ":" +
                Convert.ToBase64String(hash);
        }

        public static bool ValidatePassword(string password, string correctHash)
        {
            // Extract the parameters from the hash
            char[] delimiter = {':'};
            string[] split   = correctHash.Split(delimiter);

            // Iteration count and hash length come from the stored string, not the constants, so
            // hashes made with other settings still validate. A string without three well-formed
            // parts throws.
            int iterations = Int32.Parse(split[ITERATION_INDEX]);
            byte[] salt    = Convert.FromBase64String(split[SALT_INDEX]);
            byte[] hash    = Convert.FromBase64String(split[PBKDF2_INDEX]);
            byte[] testHash = PBKDF2(password, salt, iterations, hash.Length);
            return SlowEquals(hash, testHash);
        }

        private static bool SlowEquals(byte[] a, byte[] b)
        {
            // Different lengths make diff non-zero up front. The loop visits every byte of the
            // shorter array without stopping early, so run time does not depend on where the first
            // mismatch lies.
            uint diff = (uint)a.Length ^ (uint)b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
            {
                diff |= (uint)a[i] ^ (uint)b[i];
            }
            return diff == 0;
        }

        private static byte[] PBKDF2(string password, byte[] salt, int iterations, int outputBytes)
        {
            // This constructor uses HMAC-SHA1 and encodes the password as UTF-8.
            Rfc2898DeriveBytes pbkdf2      = new Rfc2898DeriveBytes(password, salt);
            pbkdf2.IterationCount          = iterations;
            return pbkdf2.GetBytes(outputBytes);
        }
    }
}
