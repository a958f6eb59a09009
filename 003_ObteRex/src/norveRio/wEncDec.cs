/*
 * Encrypts and decrypts byte arrays and strings with AES-256 in CBC mode. The key and IV are
 * derived once in the constructor from a password and an integer seed, so every method on one
 * instance uses the same key and IV. The string methods convert UTF-8 text to and from uppercase
 * hex around encrypt and decrypt. The compress variants gzip before encrypting and gunzip after
 * decrypting. Each public method returns null on null input or on any exception instead of
 * throwing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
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
		// The 13 salt bytes depend only on saltKey, since each is the low byte of the next value
		// of the recurrence applied to saltKey. The same seed and password therefore always give
		// the same key and IV.
		salt = new byte[13];

		for (var i = 0; i < salt.Length; i++)
			salt[i] = (byte)((saltKey = (saltKey * 1103515245) + 12345) & 0x7fffffff);

		using var db = new Rfc2898DeriveBytes(password, salt, 1024, HashAlgorithmName.SHA1);

		aes = Aes.Create();
		// Both values come from one PBKDF2 stream, so the key is the first 32 derived bytes and
		// the IV the next 16; swapping these two calls would change both.
		aes.Key = db.GetBytes(32);
		aes.IV = db.GetBytes(16);
		aes.Padding = PaddingMode.PKCS7;
		aes.Mode = CipherMode.CBC;
	}

	public byte[] encrypt(byte[] bytes)
	{
		if (bytes == null)
			return null;

		try
		{
			using var ms = new MemoryStream();
			using var et = aes.CreateEncryptor();
			using var cs = new CryptoStream(ms, et, CryptoStreamMode.Write);

			cs.Write(bytes, 0, bytes.Length);
			// Closing flushes the final PKCS7-padded block into ms before ToArray reads it. Output
			// length is rounded up to the next multiple of 16, so 5 bytes give 16 and 16 bytes
			// give 32.
			cs.Close();

			return ms.ToArray();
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
			var plain = Encoding.UTF8.GetBytes(str);
			var cipher = encrypt(plain);

			if (cipher == null)
				return null;

			return bytesToHexString(cipher);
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
			using var ms = new MemoryStream();
			using var gzip = new GZipStream(ms, CompressionMode.Compress);

			gzip.Write(bytes, 0, bytes.Length);
			// Closing writes the gzip footer into ms before ToArray, and ToArray still works on
			// the closed stream; decryptDecompress undoes these steps in reverse order.
			gzip.Close();

			return encrypt(ms.ToArray());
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
			return encryptCompress(Encoding.UTF8.GetBytes(str));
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
			using var ms = new MemoryStream();
			using var dt = aes.CreateDecryptor();
			using var cs = new CryptoStream(ms, dt, CryptoStreamMode.Write);

			cs.Write(bytes, 0, bytes.Length);
			cs.Close();

			return ms.ToArray();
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
			var cipher = hexStringToBytes(str);
			var plain = decrypt(cipher);

			if (plain == null)
				return null;

			return Encoding.UTF8.GetString(plain);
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
			using var ms = new MemoryStream();
			using var ms2 = new MemoryStream(decrypt(bytes), false);
			using var gzip = new GZipStream(ms2, CompressionMode.Decompress);

			gzip.CopyTo(ms);

			return ms.ToArray();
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

		var hex = "0123456789ABCDEF";
		var chars = new char[length * 2];

		for (int i = 0; i < length; i++)
		{
			chars[(i * 2) + 0] = hex[bytes[offset + i] >> 4];
			chars[(i * 2) + 1] = hex[bytes[offset + i] & 0x0f];
		}

		return new string(chars);
	}

	private static byte[] hexStringToBytes(string str)
	{
		if (str == null)
			return null;

		try
		{
			// An odd-length string gets a leading zero, so "ABC" parses as 0x0A, 0xBC; any non-hex
			// pair throws and yields null.
			if (str.Length % 2 == 1)
				str = "0" + str;

			var bytes = new byte[str.Length / 2];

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
