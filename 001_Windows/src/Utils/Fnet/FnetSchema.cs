/*
 * Checks an opened table against a fixed list of the columns each known table must have and the
 * kind of value each must hold. validate looks the table up by name, then for every listed column
 * confirms it exists and that its stored type code falls in the set matches allows for that kind,
 * collecting one message per problem rather than stopping at the first. An unlisted table yields
 * an empty list. FnetSource treats any non-empty result as grounds to refuse a required table or
 * to skip an optional one.
 */
using System.Collections.Generic;

namespace BelvoVex.Utils.Fnet;

/*
	What the converters read versus what the open actually checks — so the two
	cannot silently diverge. Held here so open (set check) and the overall skip
	(whether a table has everything the configured conversions need) stay consistent.
*/
public static class FnetSchema
{
	/// <summary>
	/// Lets each dictionary entry be written as a plain run of tuples while the array still carries
	/// the name and kind element names that validate deconstructs.
	/// </summary>
	private static (string name, FnetValueKind kind)[] cols(params (string, FnetValueKind)[] items) => items;

	/// <summary>
	/// Built once and only read afterwards. The ordinal comparer makes the table-name lookup
	/// case-sensitive, so a table named "UserTb" finds no entry here and passes with no problems.
	/// </summary>
	private static readonly Dictionary<string, (string name, FnetValueKind kind)[]> _required = new(System.StringComparer.Ordinal)
	{
		["usertb"] = cols(
			("UserId", FnetValueKind.Integer),
			("UserName", FnetValueKind.Text),
			("Password", FnetValueKind.Text),
			("firstname", FnetValueKind.Text),
			("LastName", FnetValueKind.Text),
			("MiddleName", FnetValueKind.Text),
			("Phone", FnetValueKind.Text),
			("Email", FnetValueKind.Text),
			("Address", FnetValueKind.Text),
			("Zipcode", FnetValueKind.Text),
			("MAC", FnetValueKind.Text),
			("UserType", FnetValueKind.Integer),
			("CType", FnetValueKind.Integer),
			("Status", FnetValueKind.Integer),
			("MachineGroupId", FnetValueKind.Integer),
			("RemainMoney", FnetValueKind.Number),
			("FreeMoney", FnetValueKind.Number),
			("MoneyPaid", FnetValueKind.Number),
			("MoneyUsed", FnetValueKind.Number),
			("MoneyTransfer", FnetValueKind.Number),
			("RecordDate", FnetValueKind.Date),
			("LastLoginDate", FnetValueKind.Date)
		),
		["wallettb"] = cols(
			("userid", FnetValueKind.Integer),
			("main", FnetValueKind.Number),
			("sub", FnetValueKind.Number)
		),
		["ballance"] = cols(
			("id", FnetValueKind.Integer),
			("UserId", FnetValueKind.Integer),
			("ValueMain", FnetValueKind.Number),
			("ValueSub", FnetValueKind.Number),
			("PostMain", FnetValueKind.Number),
			("PostSub", FnetValueKind.Number),
			("PaymentId", FnetValueKind.Integer),
			("ptype", FnetValueKind.Integer),
			("Note", FnetValueKind.Text),
			("Recorddate", FnetValueKind.DateTime)
		),
		["paymenttb"] = cols(
			("VoucherId", FnetValueKind.Integer),
			("UserId", FnetValueKind.Integer),
			("VoucherDate", FnetValueKind.Date),
			("VoucherTime", FnetValueKind.Time),
			("Amount", FnetValueKind.Number),
			("PaymentType", FnetValueKind.Integer),
			("StaffId", FnetValueKind.Integer),
			("MachineName", FnetValueKind.Text),
			("Note", FnetValueKind.Text),
			("UserNote", FnetValueKind.Text)
		),
		["servicetb"] = cols(
			("ServiceId", FnetValueKind.Integer),
			("ServiceName", FnetValueKind.Text),
			("ServicePrice", FnetValueKind.Number),
			("Unit", FnetValueKind.Text),
			("Active", FnetValueKind.Integer),
			("ServiceGroupID", FnetValueKind.Integer),
			("UnitID", FnetValueKind.Integer)
		),
		["servicegrouptb"] = cols(
			("ID", FnetValueKind.Integer),
			("ServiceGroupName", FnetValueKind.Text),
			("IsOrder", FnetValueKind.Integer)
		),
		["serviceunittb"] = cols(
			("ID", FnetValueKind.Integer),
			("Unit", FnetValueKind.Text),
			("IsActive", FnetValueKind.Integer)
		),
		["servicedetailtb"] = cols(
			("ServiceDetailId", FnetValueKind.Integer),
			("UserId", FnetValueKind.Integer),
			("ServiceId", FnetValueKind.Integer),
			("ServiceDate", FnetValueKind.Date),
			("ServiceTime", FnetValueKind.Time),
			("ServiceQuantity", FnetValueKind.Integer),
			("ServiceAmount", FnetValueKind.Number),
			("VoucherId", FnetValueKind.Integer),
			("StaffId", FnetValueKind.Integer)
		),
		["combotb"] = cols(
			("ComboID", FnetValueKind.Integer),
			("Name", FnetValueKind.Text),
			("Price", FnetValueKind.Number),
			("Type", FnetValueKind.Integer),
			("NumOfDay", FnetValueKind.Integer),
			("Weekday", FnetValueKind.Integer),
			("Duration", FnetValueKind.Integer),
			("SaleFrom", FnetValueKind.Time),
			("SaleTo", FnetValueKind.Time),
			("IsStatus", FnetValueKind.Integer),
			("OrderPosition", FnetValueKind.Integer)
		),
		["combousagetb"] = cols(
			("ComboUsageID", FnetValueKind.Integer),
			("ComboID", FnetValueKind.Integer),
			("MachineGroupID", FnetValueKind.Integer),
			("FromTime", FnetValueKind.Integer),
			("ToTime", FnetValueKind.Integer)
		),
		["combodetailtb"] = cols(
			("ComboDetailID", FnetValueKind.Integer),
			("ComboID", FnetValueKind.Integer),
			("VoucherID", FnetValueKind.Integer),
			("Ownerid", FnetValueKind.Integer),
			("FromDate", FnetValueKind.Date),
			("FromTime", FnetValueKind.Time),
			("ToDate", FnetValueKind.Date),
			("ToTime", FnetValueKind.Time),
			("Duration", FnetValueKind.Integer),
			("CreateDate", FnetValueKind.Date),
			("CreateTime", FnetValueKind.Time),
			("type", FnetValueKind.Integer)
		),
		["machinegrouptb"] = cols(
			("MachineGroupId", FnetValueKind.Integer),
			("MachineGroupName", FnetValueKind.Text),
			("Active", FnetValueKind.Integer)
		),
		["pricelisttb"] = cols(
			("PriceId", FnetValueKind.Integer),
			("PriceType", FnetValueKind.Text)
		),
		["pricemachinetb"] = cols(
			("PriceId", FnetValueKind.Integer),
			("MachineGroupId", FnetValueKind.Integer),
			("Price", FnetValueKind.Number)
		),
		["systemlogtb"] = cols(
			("SystemLogId", FnetValueKind.Integer),
			("UserId", FnetValueKind.Integer),
			("MachineName", FnetValueKind.Text),
			("IPAddress", FnetValueKind.Text),
			("EnterDate", FnetValueKind.Date),
			("EnterTime", FnetValueKind.Time),
			("EndDate", FnetValueKind.Date),
			("EndTime", FnetValueKind.Time),
			("Status", FnetValueKind.Integer)
		),
		["intoptiontb"] = cols(
			("OptionId", FnetValueKind.Integer),
			("OptionName", FnetValueKind.Text),
			("Value", FnetValueKind.Text)
		),
		["printertb"] = cols(
			("PrinterName", FnetValueKind.Text),
			("Type", FnetValueKind.Integer),
			("Active", FnetValueKind.Integer)
		),
		["righttb"] = cols(
			("UserId", FnetValueKind.Integer),
			("FunctionCode", FnetValueKind.Text)
		),
		["combodonatetb"] = cols(
			("ComboID", FnetValueKind.Integer),
			("ServiceID", FnetValueKind.Integer),
			("Quantity", FnetValueKind.Integer)
		)
	};

	/*
		The columns and storage types the converters assume, against the open table.
		Catching a revised shape here keeps it from running in a half-converted
		state. An empty result is a shape the converters should be able to use.
	*/
	public static List<string> validate(MyIsamTable table)
	{
		// Returned even when empty; an empty list is what callers read as a usable shape.
		List<string> problems = new();
		// No entry means no stated requirements, so the table is accepted as it stands rather than
		// rejected as unknown.
		if (! _required.TryGetValue(table.name, out (string name, FnetValueKind kind)[]? needed))
			return problems;

		// Every column is checked even after a failure, so one call reports the whole mismatch;
		// for example, two missing columns and one wrong type give three messages.
		foreach ((string name, FnetValueKind kind) in needed)
		{
			int column = table.indexOf(name);
			// A negative index means the column is absent.
			if (column < 0)
			{
				problems.Add(L.i.f("FnetRead_NoColumnFormat", table.name, name));
				// Skips the type check, since there is no column entry to read a type from.
				continue;
			}
			// The raw storage type code from the table header, compared against the groups of
			// codes below.
			int type = table.columns[column].type;
			// The message pairs the readable name of the found type with the expected kind; for
			// example, a varchar where Integer is required is reported as "varchar" against
			// Integer.
			if (! matches(kind, type))
				problems.Add(L.i.f("FnetRead_ColumnTypeFormat", table.name, name, describe(type), kind));
		}
		// Callers only test the count and show a few of the messages. FnetSource.tryOpen shows the
		// first eight and summarises the rest.
		return problems;
	}

	/// <summary>
	/// Number also accepts every integer code, because FnetRow.getDecimal converts longs. Text
	/// accepts blob types as well as char and varchar. Each kind accepts both the older and newer
	/// date and time codes. A kind not handled here falls to false, so it is always reported as a
	/// mismatch.
	/// </summary>
	private static bool matches(FnetValueKind kind, int type) => kind switch
	{
		FnetValueKind.Integer => isInteger(type),
		FnetValueKind.Number => isInteger(type)
			|| type == MySqlType.Decimal || type == MySqlType.Float || type == MySqlType.Double || type == MySqlType.NewDecimal,
		FnetValueKind.Text => type == MySqlType.Varchar || type == MySqlType.VarString || type == MySqlType.String || MySqlType.isBlob(type),
		FnetValueKind.Date => type == MySqlType.Date || type == MySqlType.NewDate,
		FnetValueKind.Time => type == MySqlType.Time || type == MySqlType.Time2,
		FnetValueKind.DateTime => type == MySqlType.DateTime || type == MySqlType.Timestamp
			|| type == MySqlType.DateTime2 || type == MySqlType.Timestamp2,
		_ => false
	};

	/// <summary>
	/// Year counts as an integer, so a Year column satisfies both Integer and Number.
	/// </summary>
	private static bool isInteger(int type) => type == MySqlType.Tiny || type == MySqlType.Short || type == MySqlType.Long
		|| type == MySqlType.Int24 || type == MySqlType.LongLong || type == MySqlType.Year;

	/// <summary>
	/// Gives a readable type name for the mismatch message only; it does not affect whether a
	/// column passes. Paired codes such as Decimal and NewDecimal share one name. A code that is
	/// neither named nor a blob falls back to a formatted message containing the number itself.
	/// </summary>
	private static string describe(int type) => type switch
	{
		MySqlType.Tiny => "tinyint",
		MySqlType.Short => "smallint",
		MySqlType.Int24 => "mediumint",
		MySqlType.Long => "int",
		MySqlType.LongLong => "bigint",
		MySqlType.Decimal or MySqlType.NewDecimal => "decimal",
		MySqlType.Float => "float",
		MySqlType.Double => "double",
		MySqlType.Varchar or MySqlType.VarString => "varchar",
		MySqlType.String => "char",
		MySqlType.Date or MySqlType.NewDate => "date",
		MySqlType.Time or MySqlType.Time2 => "time",
		MySqlType.DateTime or MySqlType.DateTime2 => "datetime",
		MySqlType.Timestamp or MySqlType.Timestamp2 => "timestamp",
		_ => MySqlType.isBlob(type) ? "text" : L.i.f("FnetRead_TypeFormat", type)
	};
}
