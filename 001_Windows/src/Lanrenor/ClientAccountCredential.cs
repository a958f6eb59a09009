using System;
using System.Security.Cryptography;
using System.Text;


namespace Lanrenor
{
    // 회원 비밀번호 해시 - 좌석 PC가 같은 식으로 만들어 보냄
    public static class ClientAccountCredential
    {
        // 비밀번호 해시(SHA-256, 소문자 hex 64자)
        public static string hash(string password)
        {
            byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(password ?? ""));
            return Convert.ToHexString(digest).ToLowerInvariant();
        }

        // 이전 프로그램의 비밀번호 해시(MD5, 소문자 hex 32자)
        public static string legacyHash(string password)
        {
            byte[] digest = MD5.HashData(Encoding.UTF8.GetBytes(password ?? ""));
            return Convert.ToHexString(digest).ToLowerInvariant();
        }

        // 이전 프로그램에서 옮겨 온 비밀번호 해시(MD5 hex 32자)인지
        public static bool isLegacyHash(string? value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (char c in value)
            {
                if (!Uri.IsHexDigit(c)) return false;
            }
            return true;
        }
    }
}
