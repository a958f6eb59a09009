// Stand-in for FNET's own cipher (the third-party cybercafe program whose MyISAM backup the counter imports).
// FNET encrypts user names (hex text in usertb.UserName, keyed by the store's vid) and personal data; that
// cipher is FNET's and is not in this tree. This stand-in decrypts nothing: it reads text that is stored plain
// and reports stored ciphertext as unreadable, so FnetSource refuses a folder whose user names are encrypted
// ("Fnet_ErrVidFailFormat") instead of importing wrong names. Replace this file with the real cipher.
namespace BelvoVex.Utils.Fnet;

public static class FnetCrypto
{
	public sealed class UserNameCipher
	{
		public UserNameCipher(string vid)
		{
			if (string.IsNullOrWhiteSpace(vid))
				throw new ArgumentException("An FNET vid is required.", nameof(vid));
		}

		/// <summary>The plain user name of a stored ciphertext, or null when it can't be read.</summary>
		public string? tryDecrypt(string cipherHex) => null;
	}

	/// <summary>The user name as stored when it can't be decrypted (plain names stay as they are).</summary>
	public static string resolveUserName(UserNameCipher cipher, string stored)
		=> cipher.tryDecrypt(stored) ?? stored ?? "";

	/// <summary>Personal data (name, phone, e-mail) as stored.</summary>
	public static string? decryptPii(string? stored) => stored;
}
