using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelvoVex.Utils.Fnet;

/*
	The opened backup folder plus everything else reading it needs in common — vid,
	schema check, and the set of tables under management. Converters receive a
	source, open readers, and do not juggle resources themselves.
*/
public sealed class FnetSource : IDisposable
{
	public static readonly string[] requiredTables =
	{
		"usertb", "wallettb", "ballance", "paymenttb",
		"servicetb", "servicegrouptb", "serviceunittb", "servicedetailtb",
		"combotb", "combousagetb", "combodetailtb",
		"machinegrouptb", "pricelisttb", "pricemachinetb",
		"systemlogtb", "intoptiontb"
	};

	/*
		Read when present but not require — a table not created stops the whole
		conversion, which is more punishing than simply having nothing to say on
		that differential.
	*/
	public static readonly string[] optionalTables =
	{
		"printertb", "righttb", "combodonatetb"
	};

	public string directory { get; private set; } = "";

	/*
		The key the user names are encrypted with. intoptiontb's candidates are
		tried against actual user names and the one that reads back plausibly is
		kept.
	*/
	public string vid { get; private set; } = "";

	private readonly List<MyIsamTable> _open = new();

	public void Dispose()
	{
		foreach (MyIsamTable table in _open)
			table.Dispose();
		_open.Clear();
	}

	/*
		Every table in the folder and each header's declared record count — usually
		enough to tell whether a folder's contents changed since it was last seen,
		without decrypting anything. A table that exists but whose header cannot be
		read comes back as -1, which still differs from any real count the next
		time around.
	*/
	public List<(string name, long records)> listTables()
	{
		List<(string name, long records)> result = new();
		// GetFiles gives no order, so the names are sorted ordinally to make two listings of an
		// unchanged folder compare equal.
		foreach (string frm in Directory.GetFiles(directory, "*.frm").OrderBy(i => i, StringComparer.Ordinal))
		{
			string name = Path.GetFileNameWithoutExtension(frm);
			try
			{
				using MyIsamTable table = MyIsamTable.open(directory, name);
				result.Add((name, table.declaredRecords));
			}
			catch (Exception problem)
			{
				norveRio.wLogger.log(problem, "[Fnet] Failed to read a table header. (table=" + name + ")");
				result.Add((name, -1L));
			}
		}
		return result;
	}

	public FnetReader open(string table)
	{
		MyIsamTable reader = MyIsamTable.open(directory, table);
		// The reader stays in _open and is disposed with this source. Callers must not dispose it,
		// and it becomes unusable after Dispose.
		_open.Add(reader);
		return new FnetReader(reader);
	}

	/*
		A table that can be absent altogether.
	*/
	public FnetReader? tryOpenOptional(string table)
	{
		// A missing file is an ordinary absence, so it returns null without logging.
		foreach (string extension in new[] { ".frm", ".MYI", ".MYD" })
		{
			if (! File.Exists(Path.Combine(directory, table + extension)))
				return null;
		}

		MyIsamTable? reader = null;
		try
		{
			reader = MyIsamTable.open(directory, table);

			/*
				An optional table that has gone beyond what this version understands
				would otherwise feed misaligned columns to whatever converter happens
				to name it — and that converter reports a normal-looking success while
				writing nothing meaningful.
			*/
			List<string> problems = FnetSchema.validate(reader);
			if (problems.Count > 0)
			{
				norveRio.wLogger.log("[Fnet] Skipped an optional table with an unexpected shape. (table=" + table + ", problems=" + problems.Count + ")");
				reader.Dispose();
				return null;
			}

			_open.Add(reader);
			return new FnetReader(reader);
		}
		catch (Exception problem)
		{
			// The reader is null when open itself threw.
			reader?.Dispose();
			norveRio.wLogger.log(problem, "[Fnet] Failed to open an optional table. (table=" + table + ")");
			return null;
		}
	}

	/*
		Open a backup folder, confirm that ripping it yields something FnetConverter
		can honestly claim to understand, and report the specific problem rather
		than coming back half-open.
	*/
	public static bool tryOpen(string directory, out FnetSource? source, out string message)
	{
		source = null;
		message = "";

		if (string.IsNullOrWhiteSpace(directory) || ! Directory.Exists(directory))
		{
			message = L.i["SysRestore_ImageDirMissing"];
			return false;
		}

		List<string> missing = new();
		foreach (string table in requiredTables)
		{
			// Stops at the first missing file, so each table is named at most once. If all three
			// files are gone, only the .frm is reported.
			foreach (string extension in new[] { ".frm", ".MYI", ".MYD" })
			{
				if (! File.Exists(Path.Combine(directory, table + extension)))
				{
					missing.Add(table + extension);
					break;
				}
			}
		}
		if (missing.Count > 0)
		{
			// At most five names are shown, and the rest as a count. Seven missing files give five
			// names plus 2.
			message = L.i.f("Fnet_OpenNotFnetFormat", string.Join(", ", missing.Take(5)))
				+ (missing.Count > 5 ? L.i.f("Fnet_OpenMoreFormat", missing.Count - 5) : "");
			return false;
		}

		FnetSource candidate = new() { directory = directory };
		try
		{
			List<string> shape = new();
			// Every required table is checked before anything is reported, so the message can list
			// all shape problems together.
			foreach (string table in requiredTables)
			{
				using MyIsamTable reader = MyIsamTable.open(directory, table);
				shape.AddRange(FnetSchema.validate(reader));
			}
			if (shape.Count > 0)
			{
				message = L.i.f("Fnet_OpenBadVersionFormat", string.Join("\n", shape.Take(8)))
					+ (shape.Count > 8 ? L.i.f("Fnet_OpenMoreProblemsFormat", shape.Count - 8) : "");
				candidate.Dispose();
				return false;
			}

			if (! candidate.resolveVid(out message))
			{
				candidate.Dispose();
				return false;
			}
		}
		catch (Exception problem)
		{
			norveRio.wLogger.log(problem, "[Fnet] Failed to open a backup folder. (path=" + directory + ")");
			message = L.i.f("Fnet_OpenErrorFormat", FnetException.describe(problem));
			candidate.Dispose();
			return false;
		}

		source = candidate;
		return true;
	}

	/*
		The candidates from intoptiontb are confirmed against sampled user names
		rather than taken on faith.
	*/
	private bool resolveVid(out string message)
	{
		message = "";
		// Sampling happens first. An empty sample list makes resolveVid accept the first candidate
		// without scoring.
		List<string> samples = sampleUserNames(200);

		List<string> candidates = new();
		try
		{
			using MyIsamTable options = MyIsamTable.open(directory, "intoptiontb");
			int nameIndex = options.requireIndex("OptionName");
			int valueIndex = options.requireIndex("Value");
			Dictionary<string, string> byName = new(StringComparer.OrdinalIgnoreCase);
			foreach (object?[] row in options.readRows())
			{
				string name = (row[nameIndex] as string ?? "").Trim();
				string value = (row[valueIndex] as string ?? "").Trim();
				// Names are matched case-sensitively here, despite the dictionary's comparer. A
				// later row with the same name overwrites the earlier one.
				if (value.Length == 0 || ! (name == "cid" || name == "gid" || name == "nid" || name == "vid"))
					continue;
				byName[name] = value;
			}
			/*
				Tried in this order; each is still only a candidate, and is confirmed
				against real user names below.
			*/
			foreach (string name in new[] { "cid", "gid", "vid", "nid" })
			{
				// Duplicate values are dropped so the same key is not scored twice.
				if (byName.TryGetValue(name, out string? value) && ! candidates.Contains(value))
					candidates.Add(value);
			}
		}
		catch (Exception problem)
		{
			norveRio.wLogger.log(problem, "[Fnet] Failed to read vid candidates.");
		}

		if (candidates.Count == 0)
		{
			message = L.i["Fnet_ErrNoVid"];
			return false;
		}

		/*
			No ciphertext to check against — accept the first candidate outright
			rather than refuse a folder purely because the check was impossible.
		*/
		if (samples.Count == 0)
		{
			vid = candidates[0];
			return true;
		}

		string best = "";
		double bestScore = 0;
		foreach (string candidate in candidates)
		{
			double score = scoreVid(candidate, samples);
			// The comparison is strict, so on a tie the earlier candidate wins. A candidate
			// scoring 0 is never chosen, which leaves best empty.
			if (score > bestScore)
			{
				bestScore = score;
				best = candidate;
			}
		}

		// With 200 samples, at least 180 must decrypt to printable text.
		if (best.Length == 0 || bestScore < 0.9)
		{
			message = L.i.f("Fnet_ErrVidFailFormat", string.Join(", ", candidates), samples.Count,
				bestScore.ToString("P0", System.Globalization.CultureInfo.InvariantCulture));
			return false;
		}

		vid = best;
		return true;
	}

	private static double scoreVid(string vid, List<string> samples)
	{
		FnetCrypto.UserNameCipher cipher;
		try { cipher = new FnetCrypto.UserNameCipher(vid); }
		catch (Exception) { return 0; }

		// The result is the fraction of samples in 0..1. A key the cipher constructor rejects
		// scores 0.
		return samples.Count(sample => isReadableId(cipher.tryDecrypt(sample))) / (double)samples.Count;
	}

	/*
		Stops at the sample count rather than reading a possibly large table through.
		Only ciphertext is collected — nothing is retained beyond what the check
		needs.
	*/
	private List<string> sampleUserNames(int limit)
	{
		List<string> result = new(limit);
		try
		{
			using MyIsamTable users = MyIsamTable.open(directory, "usertb");
			int column = users.requireIndex("UserName");
			foreach (object?[] row in users.readRows())
			{
				string text = (row[column] as string ?? "").Trim();
				// Only hex text whose length is a positive multiple of 16 is kept. Names that are
				// not hex are skipped.
				if (text.Length >= 16 && text.Length % 16 == 0 && isHex(text))
					result.Add(text);
				// The limit counts kept samples, not rows read, so a table with few hex names is
				// read to the end.
				if (result.Count >= limit)
					break;
			}
		}
		catch (Exception problem)
		{
			norveRio.wLogger.log(problem, "[Fnet] Failed to sample user names.");
		}
		return result;
	}

	private static bool isHex(string text)
	{
		foreach (char c in text)
		{
			if (! ((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f')))
				return false;
		}
		return true;
	}

	/*
		The decrypted ID is taken straight from the file; every real counter row is
		plain ASCII, so that is an honest heuristic here.
	*/
	private static bool isReadableId(string text)
	{
		if (string.IsNullOrEmpty(text))
			return false;
		foreach (char c in text)
		{
			// Any character outside printable ASCII, non-ASCII letters included, rejects the whole
			// text.
			if (c < 0x20 || c > 0x7E)
				return false;
		}
		return true;
	}
}
