using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace norveRio
{
    public class wEncDec : IDisposable
    {
        private Aes aes;
        private byte[] salt;

        public wEncDec(int saltKey, string password)
        {
            this.salt = new byte[13];
            for (int i = 0; i < salt.Length; i++) // salt generation
                salt[i] = (byte)((saltKey = (saltKey * 1103515245 + 12345)) & 0x7fffffff);

            using (Rfc2898DeriveBytes key = new Rfc2898DeriveBytes(password, salt, 1024, HashAlgorithmName.SHA1))
            {
                aes = Aes.Create();

                aes.Key = key.GetBytes(32);
                aes.IV = key.GetBytes(16);

                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC;
            }
        }

        public byte[] encrypt(byte[] bytes)
        {
            if (bytes == null)
                return null;

            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(bytes, 0, bytes.Length);
                            cryptoStream.Close();
                            return stream.ToArray();
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        public string encryptStr(string str)
        {
            if (str == null)
                return null;

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(str);
                byte[] encryptBytes = encrypt(bytes);

                return encryptBytes == null ? null : bytesToHexString(encryptBytes);
            }
            catch
            {
                return null;
            }
        }

        public byte[] encryptCompress(byte[] bytes)
        {
            if (bytes == null)
                return null;

            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (GZipStream gZipStream = new GZipStream(stream, CompressionMode.Compress))
                    {
                        gZipStream.Write(bytes, 0, bytes.Length);
                        gZipStream.Close();

                        return encrypt(stream.ToArray());
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        public byte[] encryptCompressStr(string str)
        {
            if (str == null)
                return null;

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(str);

                return encryptCompress(bytes);
            }
            catch
            {
                return null;
            }
        }

        public byte[] decrypt(byte[] bytes)
        {
            if (bytes == null)
                return null;

            try
            {
                using (MemoryStream stream = new MemoryStream())
                {
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        using (CryptoStream cryptoStream = new CryptoStream(stream, decryptor, CryptoStreamMode.Write))
                        {
                            cryptoStream.Write(bytes, 0, bytes.Length);
                            cryptoStream.Close();
                            return stream.ToArray();
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        public string decryptStr(string str)
        {
            if (str == null)
                return null;

            try
            {
                byte[] bytes = hexStringToBytes(str);
                byte[] decryptBytes = decrypt(bytes);

                return decryptBytes == null ? null : Encoding.UTF8.GetString(decryptBytes);
            }
            catch
            {
                return null;
            }
        }

        public byte[] decryptDecompress(byte[] bytes)
        {
            if (bytes == null)
                return null;

            try
            {
                using (MemoryStream result = new MemoryStream())
                {
                    using (MemoryStream stream = new MemoryStream(decrypt(bytes), false))
                    {
                        using (GZipStream gZipStream = new GZipStream(stream, CompressionMode.Decompress))
                        {
                            gZipStream.CopyTo(result);
                            return result.ToArray();
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        public string decryptDecompressStr(byte[] bytes)
        {
            if (bytes == null)
                return null;

            try
            {
                return Encoding.UTF8.GetString(decryptDecompress(bytes));
            }
            catch
            {
                return null;
            }
        }

        private static string bytesToHexString(byte[] bytes, int offset = 0, int length = -1)
        {
            if (bytes == null)
                return "";

            if (length == -1)
                length = bytes.Length;

            const string digitsTable = "0123456789ABCDEF";
            char[] digits = new char[length * 2];

            for (int i = 0; i < length; i++)
            {
                digits[i * 2] = digitsTable[bytes[offset + i] >> 4];
                digits[i * 2 + 1] = digitsTable[bytes[offset + i] & 0x0F];
            }

            return new string(digits);
        }
        private static byte[] hexStringToBytes(string str)
        {
            if (str == null)
                return null;

            try
            {
                if (str.Length % 2 == 1)
                    str = '0' + str;

                byte[] bytes = new byte[str.Length / 2];

                for (int i = 0; i < bytes.Length; i++)
                    bytes[i] = Convert.ToByte(str.Substring(i * 2, 2), 16);

                return bytes;
            }
            catch
            {
                return null;
            }
        }
        public void Dispose()
        {
            aes.Dispose();
        }
    }
}
