/*
 * Wraps System.Text.Json so that callers get a bool or null instead of an exception. The
 * byte-array deserialize is the core that the string and file overloads feed into, and both
 * serialize paths end in the overload that takes options. The shared static converter list is
 * added into the options on each call, so converters registered before a call apply to reading and
 * writing alike. Reading accepts trailing commas and skips comments. Writing leaves out
 * default-valued members and escapes through an encoder that allows all Unicode ranges.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Unicode;

namespace norveRio
{
	public class wJson
	{
		/// <summary>
		/// Converters added here take effect on the next call, because the list is read again on
		/// every call.
		/// </summary>
		public static List<JsonConverter> converters = new();
		public static readonly JavaScriptEncoder javaScriptEncoder = JavaScriptEncoder.Create(new TextEncoderSettings(UnicodeRanges.All));

		public static bool deserialize<T>([MaybeNullWhen(false)] out T t, byte[] bytes, int index = 0, int count = -1) where T : class
		{
			t = default;
			if (bytes == null)
				return false;
			// An empty array always fails here, since index 0 is not below length 0.
			if (index < 0 || index >= bytes.Length)
				return false;
			// A negative count means "to the end": for 10 bytes and index 4, count becomes 6.
			if (count < 0)
				count = bytes.Length - index;
			if (index + count > bytes.Length)
				return false;
			try
			{
				JsonSerializerOptions options = new()
				{
					AllowTrailingCommas = true,
					ReadCommentHandling = JsonCommentHandling.Skip
				};
				foreach (JsonConverter converter in converters)
					options.Converters.Add(converter);
				t = JsonSerializer.Deserialize<T>(bytes.AsSpan(index, count), options);
				// A JSON literal null deserializes to null, which is reported as failure, so a
				// true result always comes with a non-null value.
				if (t == null)
					return false;
				return true;
			}
			catch
			{
			}
			return false;
		}

		public static bool deserialize<T>([MaybeNullWhen(false)] out T t, string str, Encoding encoding = null) where T : class
		{
			t = default;
			if (str == null)
				return false;
			// The text is encoded to bytes, as UTF-8 unless an encoding is given, and parsed from
			// offset 0.
			return deserialize(out t, (encoding == null ? Encoding.UTF8 : encoding).GetBytes(str), 0);
		}

		public static bool deserializeFile<T>([MaybeNullWhen(false)] out T t, string fileName, Encoding encoding = null) where T : class
		{
			t = default;
			if (fileName == null)
				return false;
			try
			{
				// The file is decoded with the given encoding. The null encoding passed on makes
				// the string overload re-encode the text as UTF-8 for parsing.
				return deserialize(out t, File.ReadAllText(fileName, encoding == null ? Encoding.Default : encoding), null);
			}
			catch
			{
			}
			return false;
		}

		public static string serialize(object data, bool indent = false)
		{
			JsonSerializerOptions options = new()
			{
				DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
				Encoder = javaScriptEncoder,
				WriteIndented = indent
			};
			return serialize(data, options);
		}

		public static string serialize(object data, JsonSerializerOptions options)
		{
			if (data == null)
				return null;
			try
			{
				foreach (JsonConverter converter in converters)
					options.Converters.Add(converter);
				return JsonSerializer.Serialize(data, options);
			}
			catch
			{
			}
			return null;
		}

		public static bool serializeFile(object data, bool indent, string fileName)
		{
			if (data == null)
				return false;
			try
			{
				// Serialization failure shows up as null and becomes false, so no file is written
				// in that case.
				string str = serialize(data, indent);
				if (str == null)
					return false;
				File.WriteAllText(fileName, str, Encoding.UTF8);
				return true;
			}
			catch
			{
			}
			return false;
		}
	}
}
