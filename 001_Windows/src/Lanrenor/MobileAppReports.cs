#nullable enable

namespace Lanrenor;

// The JSON reports the mobile app receives through the relay (sales, visits, utilization, logs).
// Field names are the wire names.

public enum MobileAppSalesPeriod
{
    Today,
    Yesterday,
    Last7Days,
    ThisMonth,
    LastMonth,
    Custom,
}

/// <summary>The period header every mobile report carries. Dates are yyyyMMdd numbers.</summary>
public class MobileAppPeriodReport
{
    public int from { get; set; }
    public int to { get; set; }
    public int today { get; set; }
    public long asOfMs { get; set; }
    public int utcOffsetMin { get; set; }
}

public class MobileAppSalesTotals
{
    public long pc { get; set; }
    public long product { get; set; }
}

public class MobileAppSalesStaff
{
    public string? staffId { get; set; }
    public string? name { get; set; }
    public long pc { get; set; }
    public long product { get; set; }
}

public class MobileAppSalesMethods
{
    public long cash { get; set; }
    public int cashCount { get; set; }
    public long card { get; set; }
    public int cardCount { get; set; }
    public long bank { get; set; }
    public int bankCount { get; set; }
    public long givenBack { get; set; }
    public int givenBackCount { get; set; }
}

public class MobileAppSalesRankRow
{
    public string? name { get; set; }
    public long quantity { get; set; }
    public long amount { get; set; }
    public long minPrice { get; set; }
    public long maxPrice { get; set; }
}

public class MobileAppSalesRanks
{
    public List<MobileAppSalesRankRow> products { get; set; } = new();
    public List<MobileAppSalesRankRow> charges { get; set; } = new();
    public List<MobileAppSalesRankRow> combos { get; set; } = new();
}

public class MobileAppSales : MobileAppPeriodReport
{
    public MobileAppSalesTotals total { get; set; } = new();
    public MobileAppSalesTotals? baseline { get; set; }
    public List<MobileAppSalesStaff> staffs { get; set; } = new();
    public MobileAppSalesMethods methods { get; set; } = new();
    public MobileAppSalesRanks ranks { get; set; } = new();
}

public class MobileAppVisits : MobileAppPeriodReport
{
    public int visitors { get; set; }
    public int visits { get; set; }
    public int revisitors { get; set; }
    public long avgDailyMinutes { get; set; }
    public long avgDailyAmount { get; set; }
}

public class MobileAppUtilization : MobileAppPeriodReport
{
    public int seats { get; set; }
    public List<long> usedPoints { get; set; } = new();
    public List<int> observedDays { get; set; } = new();
}

public enum MobileAppLogKind : byte
{
    All,
    Gift,
    SaleCancel,
    OrderCancel,
    ComboCancel,
    Refund,
    ChargeRevoke,
    BonusRevoke,
}

public class MobileAppLogNote
{
    public int code { get; set; }
    public string? arg { get; set; }
    public string? arg2 { get; set; }
}

public class MobileAppLogLine
{
    public string? name { get; set; }
    public int quantity { get; set; }
}

public class MobileAppLogEntry
{
    public string? id { get; set; }
    public long atMs { get; set; }
    public int action { get; set; }
    public string? target { get; set; }
    public string? staffId { get; set; }
    public long amount { get; set; }
    public int count { get; set; }
    public byte method { get; set; }
    /// <summary>0 none, 1 unpaid, 2 paid, 3 gift.</summary>
    public byte payState { get; set; }
    public string? combo { get; set; }
    public List<MobileAppLogNote>? notes { get; set; }
    public string? note { get; set; }
    public List<MobileAppLogLine>? lines { get; set; }
    public string? seat { get; set; }
    public string? account { get; set; }
    public bool walkIn { get; set; }
}

public class MobileAppLogStaff
{
    public string? staffId { get; set; }
    public string? name { get; set; }
}

public class MobileAppLogKindCount
{
    public byte kind { get; set; }
    public int count { get; set; }
}

public class MobileAppLogStaffCount
{
    public string? staffId { get; set; }
    public int count { get; set; }
}

public class MobileAppLogs : MobileAppPeriodReport
{
    public List<MobileAppLogEntry> entries { get; set; } = new();
    public bool hasMore { get; set; }
    /// <summary>Filled on the first page only.</summary>
    public int? total { get; set; }
    public List<MobileAppLogStaff>? staffs { get; set; }
    public List<MobileAppLogKindCount>? kindCounts { get; set; }
    public List<MobileAppLogStaffCount>? staffCounts { get; set; }
}
