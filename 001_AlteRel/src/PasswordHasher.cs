using System;
using System.Security.Cryptography;
using System.Text;

namespace AlteRel
{
    public class PasswordHasher
    {
        private const int SaltSize = 16;       // 128-bit salt
        private const int Iterations = 10000;  // PBKDF2 iterations
        private const int HashSize = 64;       // 64 bytes (512 bits)

        /// <summary>
        /// Hash a password using PBKDF2 with SHA512
        /// </summary>
        public static string HashPassword(string password)
        {
            byte[] salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }

            // Iterations, hash algorithm and sizes must match VerifyPassword; changing any of them
            // makes every stored hash fail to verify.
            using (var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA512))
            {
                byte[] hash = pbkdf2.GetBytes(HashSize);

                // Combine salt + hash into one array
                byte[] salthash = new byte[SaltSize + HashSize];
                // Stored layout is salt bytes 0–15, then hash bytes 16–79; 80 bytes encode to a
                // 108-character Base64 string.
                Array.Copy(salt, 0, salthash, 0, SaltSize);
                Array.Copy(hash, 0, salthash, SaltSize, HashSize);

                // Return as Base64 string
                string result = Convert.ToBase64String(salthash);
                return result;
            }
        }

        /// <summary>
        /// Verify a password against a stored salted hash
        /// </summary>
        public static bool VerifyPassword(string enteredPassword, string storedHashedPassword)
        {
            try
            {
                // Null or non-Base64 input throws here and ends up as a logged false.
                byte[] salthash = Convert.FromBase64String(storedHashedPassword);

                // Extract salt from the stored hash
                byte[] salt = new byte[SaltSize];
                // A decoded value shorter than 80 bytes throws in a copy, so it is also logged and
                // rejected.
                Array.Copy(salthash, 0, salt, 0, SaltSize);

                // Rebuilding with the stored salt gives the same 64 bytes only for the same
                // password.
                using (var pbkdf2 = new Rfc2898DeriveBytes(enteredPassword, salt, Iterations, HashAlgorithmName.SHA512))
                {
                    byte[] hashOfEnteredPassword = pbkdf2.GetBytes(HashSize);

                    // Compare bytes of the computed and stored hash
                    for (int i = 0; i < HashSize; i++)
                    {
                        if (hashOfEnteredPassword[i] != salthash[i + SaltSize])
                            return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Every failure to parse or derive counts as a wrong password; the caller only
                // ever sees false.
                Utils.LogMsg(nameof(VerifyPassword), logfile, ex);
                return false;
            }

        }
        private static string logfile = "passwordhasher.log";
    }
}
