using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Pulse.Data
{
    /// <summary>Single-use confirmations of bulk or destructive writes: a token is bound to one principal, one intent
    /// and one count, lives five minutes and is burnt by its first use. Only its hash is stored.</summary>
    public static partial class ConfirmTokenRepository
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

        public static string Issue(string principal, string intent, int count)
        {
            var bytes = new byte[24];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var token = Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            Db.Execute("DELETE FROM ConfirmTokens WHERE ExpiresUtc < ?1", Db.Now());
            Db.Execute("INSERT INTO ConfirmTokens (TokenHash, Principal, Intent, Count, ExpiresUtc) VALUES (?1, ?2, ?3, ?4, ?5)",
                Hash(token), principal ?? "", intent ?? "", count, DateTime.UtcNow + Lifetime);
            return token;
        }

        /// <summary>True once for a live token issued to this principal for this intent and count; false ever after.</summary>
        public static bool Consume(string token, string principal, string intent, int count)
        {
            if (string.IsNullOrEmpty(token)) return false;
            return Db.Execute("UPDATE ConfirmTokens SET UsedUtc = ?5 WHERE TokenHash = ?1 AND Principal = ?2 COLLATE NOCASE AND Intent = ?3 AND Count = ?4 "
                + "AND UsedUtc IS NULL AND ExpiresUtc >= ?5", Hash(token), principal ?? "", intent ?? "", count, Db.Now()) == 1;
        }

        private static string Hash(string token)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(token)).Select(b => b.ToString("x2")));
        }
    }
}
