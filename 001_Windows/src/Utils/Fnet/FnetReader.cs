using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelvoVex.Utils.Fnet;

/*
	Exposes each table's item by name, and converts the date and time parts that the
	backup stores apart into a single UTC value — the form every collection here
	actually uses.
*/
public sealed class FnetReader
{
	public MyIsamTable table { get; }

	public FnetReader(MyIsamTable table)
	{
		this.table = table;
	}

	public string name => table.name;
	public long declaredRecords => table.declaredRecords;

	public IEnumerable<FnetRow> rows()
	{
		foreach (object?[] values in table.readRows())
			yield return new FnetRow(this, values);
	}

	internal int index(string column) => table.requireIndex(column);
	internal int optIndex(string column) => table.indexOf(column);
}

public readonly struct FnetRow
{
	private readonly FnetReader _owner;
	private readonly object?[] _values;

	internal FnetRow(FnetReader owner, object?[] values)
	{
		_owner = owner;
		_values = values;
	}

	public bool isNull(string column) => _values[_owner.index(column)] is null;

	public long getLong(string column)
	{
		object? value = _values[_owner.index(column)];
		// A decimal or double is truncated toward zero, so 12.9 gives 12. NULL, an unparsable
		// string or any other type gives 0, the same as a stored zero, so use isNull to tell them
		// apart.
		return value switch
		{
			long i => i,
			decimal d => (long)d,
			double d => (long)d,
			string s => long.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out long i) ? i : 0,
			_ => 0
		};
	}

	public decimal getDecimal(string column)
	{
		object? value = _values[_owner.index(column)];
		// Unlike getLong, a string value is not parsed here and yields zero.
		return value switch
		{
			decimal d => d,
			long i => i,
			double d => (decimal)d,
			_ => decimal.Zero
		};
	}

	public string getText(string column) => _values[_owner.index(column)] as string ?? "";

	/*
		For columns that are declared optional for the same reason the reader's own
		accessors are. An absent column yields the same empty string a NULL one does
		— the table simply has nothing to say about that value, and the caller was
		going to treat it identically anyway.
	*/
	public string getTextOrEmpty(string column)
	{
		int at = _owner.optIndex(column);
		return at < 0 ? "" : _values[at] as string ?? "";
	}

	/*
		The counterpart of getTextOrEmpty for numeric columns — an absent column
		yields the given fallback.
	*/
	public long getLongOrDefault(string column, long fallback)
	{
		return _owner.optIndex(column) < 0 ? fallback : getLong(column);
	}

	/*
		The time part applied to the date part, converted from local time to UTC.
		Null when either column is absent from the table.
	*/
	public DateTime? getUtcOrNull(string dateColumn, string timeColumn)
	{
		return _owner.optIndex(dateColumn) < 0 || _owner.optIndex(timeColumn) < 0 ? null : getUtc(dateColumn, timeColumn);
	}

	public DateTime? getDate(string column) => parseLocal(getText(column), withTime: false);
	public DateTime? getDateTime(string column) => parseLocal(getText(column), withTime: true);

	public TimeSpan? getTime(string column)
	{
		// Only exact two-digit hh:mm:ss is accepted, and hh stops at 23, so a value such as
		// "25:00:00" comes back null.
		return TimeSpan.TryParseExact(getText(column), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out TimeSpan time)
			? time : null;
	}

	public DateTime? getUtc(string dateColumn, string timeColumn)
	{
		DateTime? date = getDate(dateColumn);
		if (date is null)
			return null;
		// Only the date decides whether there is a result. A NULL or unreadable time counts as
		// midnight, so a date of 2021-03-04 with no time gives 00:00 local.
		TimeSpan time = getTime(timeColumn) ?? TimeSpan.Zero;
		return toUtc(date.Value.Date + time);
	}

	public DateTime? getUtc(string dateTimeColumn)
	{
		DateTime? local = getDateTime(dateTimeColumn);
		return local is null ? null : toUtc(local.Value);
	}

	public static DateTime toUtc(DateTime local)
	{
		// Forcing Unspecified makes ToUniversalTime treat the value as this machine's local time.
		// A value already marked Utc would otherwise come back unchanged.
		return DateTime.SpecifyKind(local, DateTimeKind.Unspecified).ToUniversalTime();
	}

	/*
		A zeroed date is how a table marks "not set", and is the same whether or not
		a time part accompanies it.
	*/
	private static DateTime? parseLocal(string text, bool withTime)
	{
		// The prefix test also catches the zeroed date-time form, which has a time part after the
		// date.
		if (text.Length == 0 || text.StartsWith("0000-00-00", StringComparison.Ordinal))
			return null;

		/*
			The exact format first, then a general parse for anything else.
		*/
		string format = withTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd";
		if (! DateTime.TryParseExact(text, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
			&& ! DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value))
		{
			return null;
		}
		return value;
	}
}
