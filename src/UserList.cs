/*
 * Holds user records for users.json and hashes or checks their passwords with salted PBKDF2.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace HikvisionDVRViewer
{
    // ==================== KULLANICI KAYITLARI (users.json) ====================
    public class UserList
    {
        public List<User> Users { get; set; } = new List<User>();
    }

    public class User
    {
        public string FullName { get; set; } = "";
        public string Username { get; set; } = "";
        public string Email { get; set; } = "";
        /// <summary>
        /// Holds either a "PBKDF2$salt$hash" string from PasswordHasher.Hash or plain text; Verify
        /// accepts both.
        /// </summary>
        public string Password { get; set; } = "";
        public string Country { get; set; } = "";
        public string Phone { get; set; } = "";
        public DateTime CreatedDate { get; set; }
    }

    // ==================== ŞİFRE ÖZETİ (users.json) ====================
    /// <summary>
    /// users.json'daki şifreler tuzlu PBKDF2 (SHA256) özeti olarak tutulur: "PBKDF2$tuz$özet".
    /// Bu biçimde olmayan eski kayıtlar düz metin olarak karşılaştırılır.
    /// </summary>
    public static class PasswordHasher
    {
        private const string Prefix = "PBKDF2$";
        private const int Iterations = 100_000;

        public static string Hash(string password)
        {
            // A fresh 16-byte salt per call, so the same password gives a different string each
            // time.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            // 100,000 SHA-256 iterations giving 32 bytes; salt and hash are stored as base64
            // joined by '$'.
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return Prefix + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Ordinal prefix check; null is never hashed.
        /// </summary>
        public static bool IsHashed(string? stored) => stored?.StartsWith(Prefix, StringComparison.Ordinal) == true;

        public static bool Verify(string password, string? stored)
        {
            // Without the prefix, plain string equality decides.
            if (!IsHashed(stored))
                return stored == password;

            var parts = stored!.Substring(Prefix.Length).Split('$');
            // The text after the prefix must split into exactly salt and hash.
            if (parts.Length != 2)
                return false;
            byte[] salt = Convert.FromBase64String(parts[0]);
            byte[] expected = Convert.FromBase64String(parts[1]);
            // Derives as many bytes as the stored hash holds, so the length comes from the record.
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, expected.Length);
            // FixedTimeEquals takes the same time wherever the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
    }
}
