/*
 * Builds and checks an unlock key of the form "salt$hex". The hex is a PBKDF2-SHA256 value taken
 * from a password hash and the salt.
 */
using System;
using System.Security.Cryptography;
using System.Text;


namespace Lanrenor
{
    // 잠금 해제 자격 - 평문 대신 비밀번호 해시에서 파생한 키로 검증함
    public static class UnlockCredential
    {
        private const int _iterations = 100_000;
        private const string _saltPrefix = "lanrenor-unlock:";

        // 저장된 비밀번호 해시와 salt로 검증 키를 만듦
        public static string create(string? pwHash, string? salt)
        {
            // A missing hash or salt yields an empty key, which verify always rejects.
            if (string.IsNullOrEmpty(pwHash) || string.IsNullOrEmpty(salt)) return "";
            return $"{salt}${derive(pwHash, salt)}";
        }

        // 입력한 비밀번호를 검증 키와 비교 확인
        public static bool verify(string password, string? key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            int cut = key.IndexOf('$');
            // The key needs at least one character before the first '$' and at least one after it.
            if (cut <= 0 || cut == key.Length - 1) return false;
            string salt = key[..cut];
            byte[] hash = Encoding.ASCII.GetBytes(key[(cut + 1)..]);
            // The typed password goes through ClientAccountCredential.hash and then the same
            // derive step. FixedTimeEquals compares the hex bytes without exiting early on the
            // first differing byte.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(derive(ClientAccountCredential.hash(password), salt)), hash);
        }

        /// <summary>
        /// Runs 100,000 SHA-256 PBKDF2 rounds with a fixed prefix added before the salt. The 32
        /// bytes produced become 64 lowercase hex characters.
        /// </summary>
        private static string derive(string pwHash, string salt)
        {
            byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(pwHash), Encoding.UTF8.GetBytes(_saltPrefix + salt),
                _iterations, HashAlgorithmName.SHA256, 32);
            return Convert.ToHexString(derived).ToLowerInvariant();
        }
    }
}
