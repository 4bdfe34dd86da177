/*
 * Derives a repeatable 20-character password from a machine name, a SQL instance name and a secret
 * key. The normalized names are hashed with HMAC-SHA256 under the key, and pairs of hash bytes
 * pick characters from a 73-character alphabet. EnsureCategory then forces at least one lowercase
 * letter, uppercase letter, digit and special character. The same inputs always yield the same
 * password.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dranotra.FENRAZO.AdminCenter.Infrastructure
{
    public static class SqlPasswordGenerator
    {
        private const int PwdLength = 20;

        private const string Lower = "abcdefghijklmnopqrstuvwxyz";
        private const string Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";
        private const string Specials = "!@#$%*-_+=?";
        private static readonly string All = Lower + Upper + Digits + Specials;

        public static string Generate(string machineName, string sqlInstance, string secretKey)
        {
            string fMachine = machineName?.Trim().ToLowerInvariant() ?? string.Empty;
            string fInstance = sqlInstance?.Trim().ToLowerInvariant() ?? string.Empty;
            // The default instance name and an empty instance produce the same seed, so
            // "MSSQLSERVER" and a blank name give the same password.
            if (fInstance == "mssqlserver" || string.IsNullOrEmpty(fInstance))
            {
                fInstance = string.Empty;
            }
            string seedInput = fMachine + "\n" + fInstance;
            byte[] keyBytes = Encoding.UTF8.GetBytes(secretKey);
            byte[] seedBytes = Encoding.UTF8.GetBytes(seedInput);
            byte[] hash;
            using (HMACSHA256 hmac = new HMACSHA256(keyBytes))
            {
                hash = hmac.ComputeHash(seedBytes);
            }
            StringBuilder sb = new StringBuilder(PwdLength);
            int i = 0;
            while (sb.Length < PwdLength)
            {
                // Two bytes form a 16-bit value. For example, bytes 0x01 and 0x02 give 258, and
                // 258 % 73 = 39 selects 'N'. Because i steps by 2 over a 32-byte hash, characters
                // 17 to 20 reuse bytes 0 to 7.
                int j = hash[i % hash.Length] << 8 | hash[(i + 1) % hash.Length];
                char nextChar = All[j % All.Length];
                sb.Append(nextChar);
                i += 2;
            }
            EnsureCategory(sb, Lower, hash[0]);
            EnsureCategory(sb, Upper, hash[1]);
            EnsureCategory(sb, Digits, hash[2]);
            EnsureCategory(sb, Specials, hash[3]);
            return sb.ToString();
        }

        private static void EnsureCategory(StringBuilder sb, string set, int seed)
        {
            bool hasCategory = sb.ToString().Any(c => set.IndexOf(c) >= 0);
            if (!hasCategory)
            {
                // seed is a hash byte from 0 to 255. The replaced position is seed % 20, and the
                // inserted character is seed % set length within the missing set.
                int idx = seed % sb.Length;
                char ch = set[seed % set.Length];
                sb[idx] = ch;
            }
        }
    }
}
