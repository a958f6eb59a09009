/*
 * Reads an FNET database table by table through FnetSource and turns its rows into a
 * FnetImportPlan of local models: seat groups, seats, members and staff, the catalog, combos,
 * ledger rows, combo tickets, product orders, seat logs and store settings, plus warnings and
 * counts. The mapper's dictionaries translate FNET numeric keys and machine names into freshly
 * generated ObjectId strings. build runs the steps in a fixed order because later steps look up
 * ids that earlier steps recorded in those dictionaries. Personal data is decrypted with FNET's
 * scheme and re-encrypted with the local key, and wallets and ledger rows are signed.
 * buildImageCandidates is a separate pass that only matches products to image files. The plan's
 * lists are only appended to, so one instance serves one build.
 */
namespace BelvoVex.Utils.Fnet;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Lanrenor;
using BelvoVex.Models;
using MongoDB.Bson;
using norveRio;

/// <summary>
/// Maps an FNET database (seat groups, seats, accounts, catalog, combos, ledger, orders,
/// seat logs and store settings) into an import plan of local models.
/// Reads the source only and does not touch the store.
/// </summary>
public sealed class FnetMapper
{
    /// <summary>
    /// Codes compared against usertb's CType and UserType columns when seats and accounts are
    /// sorted out.
    /// </summary>
    const long _cTypeMachine = 0;
    const long _cTypeMember = 6;
    const long _userTypeWalkIn = 1;
    const long _userTypeMember = 2;
    const long _userTypeOwner = 3;
    const long _userTypeStaff = 4;
    const long _userTypeComboCard = 5;
    /// <summary>
    /// The decoded user name of the shared walk-in account, compared ignoring case; admin is the
    /// local id that owner accounts map to.
    /// </summary>
    const string _walkInUserName = "KHACHVANGLAI";
    const string _adminId = "admin";
    /// <summary>
    /// Payment type values matched in saleMethod and readVouchers.
    /// </summary>
    const long _ptypeOffsetPair = 3;
    const long _ptypeGift = 18;
    const long _ptypeBorrow = 6;

    /// <summary>
    /// One timestamp taken when the mapper is created. It is the registerDate of created records
    /// and the fallback whenever an FNET row has no usable date, so all such values in one plan are
    /// equal.
    /// </summary>
    readonly DateTime _importedAt = DateTime.UtcNow;
    readonly FnetSource _source;
    readonly FnetCrypto.UserNameCipher _cipher;
    readonly string _storeId;
    // The picked image folder and its FNET-side `default` sibling, whichever exist.
    readonly string[] _imageDirectories;
    /// <summary>
    /// The result of build. Every step appends to its lists and stats, and nothing is cleared.
    /// </summary>
    readonly FnetImportPlan _plan = new();
    /// <summary>
    /// Holds only imported members (CType 6 with UserType 2), so a ContainsKey on it is the member
    /// test used by the ledger, combo-ticket, order and seat-log steps.
    /// </summary>
    readonly Dictionary<long, string> _memberIdByUserId = [];
    readonly Dictionary<long, string> _seatIdByUserId = [];
    /// <summary>
    /// Seat lookup by FNET machine name, ignoring case, because systemlogtb and voucher rows name
    /// seats rather than giving a UserId.
    /// </summary>
    readonly Dictionary<string, string> _seatIdByName = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets orders and seat logs copy a seat's number and name from its local id.
    /// </summary>
    readonly Dictionary<string, ClientLocal> _seatById = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps from an FNET numeric key to a local id, one map per kind. Each is filled as a step
    /// creates records and read by later steps, and a missing key means that FNET row was skipped.
    /// </summary>
    readonly Dictionary<long, string> _seatGroupIdByGroupId = [];
    readonly Dictionary<long, string> _productIdByServiceId = [];
    readonly Dictionary<long, string> _categoryIdByGroupId = [];
    readonly Dictionary<long, string> _unitIdByUnitId = [];
    readonly Dictionary<long, string> _comboIdByComboId = [];
    readonly Dictionary<long, string> _ledgerIdByVoucherId = [];
    readonly Dictionary<long, string> _loginIdByUserId = [];
    // Current balances per member (main, bonus): RemainMoney, with the bonus side taken from
    // wallettb. The ledger is reconciled to them.
    readonly Dictionary<long, (long main, long bonus)> _walletByUserId = [];
    /// <summary>
    /// Lets later steps copy a product's name, unit name and image flags into combo lines and order
    /// lines without scanning the plan lists.
    /// </summary>
    readonly Dictionary<string, Product> _productById = new(StringComparer.Ordinal);
    readonly Dictionary<string, string> _unitNameById = new(StringComparer.Ordinal);
    // Vouchers paid as gifts; their orders carry no pay method. Collected by readVouchers.
    readonly HashSet<long> _giftVouchers = [];
    /// <summary>
    /// Id of the single member group created in buildGroups; every imported member and every
    /// seat-group price points to it. It is empty until buildGroups runs.
    /// </summary>
    string _memberGroupId = "";
    /// <summary>
    /// Filled by buildLedger with all paymenttb vouchers, then read again by buildProductOrders for
    /// times, seat name and pay type.
    /// </summary>
    Dictionary<long, Voucher> _vouchers = [];
    /// <summary>
    /// Maps FNET staff and owner UserIds to local staff ids. The owner, and any staff member whose
    /// id normalizes to admin, map to admin. resolveStaff reads this map to fill counter ids in
    /// ledgers and orders.
    /// </summary>
    readonly Dictionary<long, string> _staffIdByUserId = [];

    /// <summary>
    /// Shorthand for the plan's stats object, so counters written through it land in the returned
    /// plan.
    /// </summary>
    FnetImportStats stats => _plan.stats;

    public FnetMapper(FnetSource source, string imageDirectory)
    {
        _source = source;
        // The user-name cipher is keyed by the source's vid and is used wherever a usertb UserName
        // is turned into plain text.
        _cipher = new FnetCrypto.UserNameCipher(source.vid);
        // An empty store id from the settings becomes null, and that value is stamped on every
        // created record.
        _storeId = emptyToNull(Global.settings.storeId);
        _imageDirectories = resolveImageDirectories(imageDirectory);
    }

    /// <summary>
    /// Imports check the exported folder (e.g. `D:\seedFiles\2`) and its FNET-side original
    /// (`D:\seedFiles\default\2`), whichever exists.
    /// </summary>
    static string[] resolveImageDirectories(string picked)
    {
        // A blank choice yields no folders, so findImagePath then finds nothing. Picking
        // D:\seedFiles\default\2 gives the sibling D:\seedFiles\2, the reverse of the summary's
        // case. The leaf is taken after trailing separators are trimmed, so a path ending in a
        // slash still yields its folder name.
        if (string.IsNullOrWhiteSpace(picked)) return [];
        var list = new List<string> { picked };
        try
        {
            var parent = Directory.GetParent(picked);
            var leaf = Path.GetFileName(picked.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            if (parent != null)
            {
                var sibling = string.Equals(parent.Name, "default", StringComparison.OrdinalIgnoreCase)
                    ? Path.Combine(parent.Parent?.FullName ?? parent.FullName, leaf)
                    : Path.Combine(parent.FullName, "default", leaf);
                // The sibling is added only when it exists, and after the picked folder, so the
                // picked folder wins when both hold the same file.
                if (Directory.Exists(sibling)) list.Add(sibling);
            }
        }
        catch (Exception ex)
        {
            // Any path error is logged, and the picked folder alone is returned.
            wLogger.log(ex, $"[Fnet] Failed to resolve the seed image folder. (path={picked})");
        }
        return [.. list];
    }

    /// <summary>
    /// Builds the import plan: seat groups, seats, accounts, then the rest.
    /// </summary>
    /// <param name="report">Stage text and progress (0‒100).</param>
    public FnetImportPlan build(Action<string, double> report, CancellationToken token)
    {
        // Progress rises from 0 to 94. The token is checked between steps and never inside one, so
        // a cancel takes effect when the running step finishes; no check follows the store
        // settings step. Groups give seat-group ids to seats and combos, accounts give member and
        // staff ids, and the catalog gives product ids to combo bundles and orders.
        report(L.i["Fnet_StepGroups"], 0);
        buildGroups();
        token.ThrowIfCancellationRequested();
        report(L.i["Fnet_StepSeats"], 6);
        buildSeats();
        token.ThrowIfCancellationRequested();
        report(L.i["Fnet_StepAccounts"], 12);
        buildAccounts();
        token.ThrowIfCancellationRequested();
        report(L.i["Fnet_StepCatalog"], 30);
        buildCatalog();
        token.ThrowIfCancellationRequested();
        report(L.i["Fnet_StepCombos"], 36);
        buildCombos();
        token.ThrowIfCancellationRequested();
        // Ledger first: orders and combo tickets link their ledger ids.
        report(L.i["Fnet_StepLedger"], 42);
        buildLedger();
        token.ThrowIfCancellationRequested();
        report(L.i["Fnet_StepComboTickets"], 62);
        buildComboTickets();
        token.ThrowIfCancellationRequested();
        report(L.i["Fnet_StepProductOrders"], 66);
        buildProductOrders();
        token.ThrowIfCancellationRequested();
        report(L.i["Fnet_StepClientLogs"], 78);
        buildClientLogs();
        token.ThrowIfCancellationRequested();
        report(L.i["Fnet_StepStoreSettings"], 94);
        buildStoreSettings();
        return _plan;
    }

    /// <summary>Seat groups (`machinegrouptb`) with their member price (`pricemachinetb`).</summary>
    void buildGroups()
    {
        // PriceId 2 is the member price.
        bool hasMember = false;
        // This pass only checks that pricelisttb defines PriceId 2. A missing row is warned about,
        // but prices are still read from pricemachinetb below.
        foreach (var priceRow in _source.open("pricelisttb").rows())
            if (priceRow.getLong("PriceId") == 2)
                hasMember = true;
        if (!hasMember)
            warn("The FNET customer types have no 'member' (PriceId=2).");

        // Exactly one member group, named Normal and marked default, is created.
        _memberGroupId = newId();
        _plan.memberGroups.Add(new MemberGroup
        {
            _id = _memberGroupId,
            _storeId = _storeId,
            name = "Normal",
            isDefault = true,
            sortOrder = 0,
            registerDate = _importedAt,
        });

        var memberPrice = new Dictionary<long, long>();
        // The price is a decimal truncated to a whole number. If a group has several member rows,
        // the last one read wins.
        foreach (var priceRow in _source.open("pricemachinetb").rows())
            if (priceRow.getLong("PriceId") == 2) // 2 = member
                memberPrice[priceRow.getLong("MachineGroupId")] = (long)priceRow.getDecimal("Price"); // decimal (FNET SmallMoney)

        int noPriceGroups = 0;
        int order = 0;
        // Each FNET group gets a new id recorded in _seatGroupIdByGroupId, and sortOrder follows
        // row order.
        foreach (var grpRow in _source.open("machinegrouptb").rows())
        {
            long fnetGroupId = grpRow.getLong("MachineGroupId");
            string name = cut(grpRow.getText("MachineGroupName"), 32);
            // Names are trimmed and cut to 32 characters first. An empty name becomes group plus
            // its FNET id, e.g. group7.
            if (name.Length == 0) name = $"group{fnetGroupId}";
            string groupId = newId();
            _seatGroupIdByGroupId[fnetGroupId] = groupId;

            var prices = new List<SeatGroupPrice>();
            // A price of zero or below, or no price at all, leaves the group with no price list
            // and counts it for the warning below. Positive prices are capped at 99999999 before
            // the int cast.
            if (memberPrice.TryGetValue(fnetGroupId, out long mPrice) && mPrice > 0)
                prices.Add(new SeatGroupPrice { _memberGroupId = _memberGroupId, price = (int)Math.Clamp(mPrice, 0, 99999999) });
            else
                noPriceGroups++;

            _plan.seatGroups.Add(new SeatGroup
            {
                _id = groupId,
                _storeId = _storeId,
                name = name,
                sortOrder = order++,
                prices = prices,
                registerDate = _importedAt,
            });
        }
        stats.seatGroups = _plan.seatGroups.Count;
        if (noPriceGroups > 0)
            warn(string.Concat($"{noPriceGroups} seat groups have no member price. ",
                "Fill them in under the fee settings after the import, or sessions cannot start at those seats."));
    }

    /// <summary>
    /// Seats (`usertb` accounts with CType=0 and a MAC; the IP comes from `systemlogtb`). Seats with no IP are skipped, so uniqueness does not break.
    /// </summary>
    void buildSeats()
    {
        // systemlogtb holds the IP each machine name signed in from; the first one seen is taken.
        var ipByName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // A machine name keeps its first IP that converts to a positive value. An IP that gives
        // zero or less is not stored, so a later row can still supply one.
        foreach (var logRow in _source.open("systemlogtb").rows())
        {
            string lname = logRow.getText("MachineName").Trim();
            string lip = logRow.getText("IPAddress").Trim();
            if (lname.Length == 0 || lip.Length == 0 || ipByName.ContainsKey(lname)) continue;
            long lv = Ip.toLong(lip);
            if (lv > 0) ipByName[lname] = lv;
        }

        var rowsRaw = new List<(long userId, string name, long ip, string mac, long groupId, DateTime? createdAt)>();
        int noIpSkipped = 0;
        // Rows whose CType is not the seat value, and seat rows with no MAC, are skipped without a
        // count. Names that decode to empty, or that have no IP, are counted as skipped.
        foreach (var userRow in _source.open("usertb").rows())
        {
            if (userRow.getLong("CType") != _cTypeMachine) continue; // CType=0 is a seat account; member accounts are CType=6.
            string mac = userRow.getText("MAC").Trim();
            if (mac.Length == 0) continue;
            string name = FnetCrypto.resolveUserName(_cipher, userRow.getText("UserName")).Trim();
            if (name.Length == 0) { noIpSkipped++; continue; }
            if (!ipByName.TryGetValue(name, out long ip)) { noIpSkipped++; continue; } // no ip means it does not fit as a seat and is left out.
            // RecordDate becomes the seat's registerDate later; when it is missing, the import
            // time is used.
            rowsRaw.Add((userRow.getLong("UserId"), name, ip, mac, userRow.getLong("MachineGroupId"), userRow.getDate("RecordDate")));
        }

        if (noIpSkipped > 0)
            warn($"{noIpSkipped} seats are not brought over because no IP was found " +
                $"(seats with no usage history).");

        // Sorting by IP makes the i+1 fallback numbers follow address order. parsed and lastOctets
        // are built from the sorted list, so their indexes match rowsRaw.
        rowsRaw = [.. rowsRaw.OrderBy(i => i.ip)]; // keep IP order unless numbers are carried from the name
        // Prefer the original name's number: "Test-10" → number=10, name="Test". If names have no consistent numbers, use the last IP octet.
        var parsed = rowsRaw.Select(i => splitSeatName(i.name)).ToList();
        // Names are used only if every seat yields a number from 1 to 9999 with a non-empty base,
        // and all numbers differ. PC-1, PC-2, PC-3 qualify; PC-1 twice, or one name with no
        // trailing digits, makes the whole set fall back.
        bool useNames = parsed.Count > 0
            && parsed.All(i => i.num is >= 1 and <= 9999 && i.baseName.Length > 0)
            && parsed.Select(i => i.num).Distinct().Count() == parsed.Count;
        // Takes the lowest 8 bits of the IP value minus 100, e.g. 115 gives seat 15. The same test
        // (all distinct, all from 1 to 9999) decides whether this numbering is used; otherwise
        // seats are numbered 1, 2, 3 in IP order.
        var lastOctets = rowsRaw.Select(i => (int)(i.ip & 0xFF) - 100).ToList(); // FNET IP+100 convention
        bool useIpOctet = lastOctets.All(i => i >= 1 && i <= 9999) && lastOctets.Distinct().Count() == lastOctets.Count;
        if (!useNames)
            warn("Could not take numbers from the seat names; numbering " +
                (useIpOctet ? "by the last IP octet" : "in IP order") + " instead.");

        var usedIp = new HashSet<long>();
        for (int i = 0; i < rowsRaw.Count; i++)
        {
            var seat = rowsRaw[i];
            // For equal IPs the first seat in sorted order is kept. The index i still advances
            // over skipped rows, so fallback numbers can have gaps.
            if (!usedIp.Add(seat.ip)) // still one seat per IP value in the local store
            {
                warn($"Seat {seat.name} is not brought over because its IP collides with another seat.");
                continue;
            }
            string id = newId();
            // Keyed both by UserId and by the decoded machine name, which systemlogtb rows and
            // vouchers use.
            _seatIdByUserId[seat.userId] = id;
            _seatIdByName[seat.name] = id;
            var client = new ClientLocal
            {
                _id = id,
                _storeId = _storeId,
                ip = seat.ip,
                number = useNames ? parsed[i].num : useIpOctet ? lastOctets[i] : i + 1,
                name = useNames ? parsed[i].baseName : seat.name,
                mac = seat.mac,
                _seatGroupId = _seatGroupIdByGroupId.TryGetValue(seat.groupId, out string? g) ? g : null,
                registerDate = seat.createdAt.HasValue ? FnetRow.toUtc(seat.createdAt.Value) : _importedAt,
            };
            _seatById[id] = client;
            _plan.seats.Add(client);
        }
        stats.seats = _plan.seats.Count;
    }

    /// <summary>
    /// Splits the trailing number off a seat name.
    /// "Test-10" → ("Test", 10), "Card407" → ("Card", 407), "Lanrenor1" → ("Lanrenor", 1). If there is no number, returns (text, 0).
    /// </summary>
    static (string baseName, int num) splitSeatName(string text)
    {
        // Walks back over trailing ASCII digits. For Test-10 (length 7) the scan stops at index 5,
        // the text 10 parses to 10, and the base Test- loses its dash. An all-digit name, or one
        // with no trailing digits, returns number 0, which fails the 1 to 9999 test in buildSeats.
        int cut = text.Length;
        while (cut > 0 && text[cut - 1] >= '0' && text[cut - 1] <= '9') cut--;
        if (cut == 0 || cut == text.Length) return (text, 0);
        // A run of digits too long for an int fails TryParse and counts as no number.
        if (!int.TryParse(text[cut..], out int n)) return (text, 0);
        return (text[..cut].TrimEnd('-', '_', ' '), n);
    }

    /// <summary>Accounts (`usertb`). Member, admin, staff, and combo-card accounts are separate; walk-ins are skipped.</summary>
    void buildAccounts()
    {
        // wallettb and righttb are read once, up front. A missing righttb yields null rather than
        // an empty map.
        var wallets = readWallets();
        var staffRights = readStaffRights();
        var liveLoginIds = new HashSet<string>(StringComparer.Ordinal);
        var liveStaffIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var row in _source.open("usertb").rows())
        {
            long cType = row.getLong("CType");
            long userType = row.getLong("UserType");
            long userId = row.getLong("UserId");
            string userName = row.getText("UserName");
            string plain = FnetCrypto.resolveUserName(_cipher, userName).Trim();
            // Counts non-empty names that the cipher returned unchanged.
            if (plain == userName && userName.Length > 0) stats.plainUserNames++;

            // Seat accounts (CType=0 with a MAC) were taken by buildSeats.
            if (cType == _cTypeMachine && row.getText("MAC").Trim().Length > 0) continue;

            // A walk-in has no card. Counter walk-in tickets live in the fee history, not in wallettb, so converting them into members only inflates the roster.
            if (string.Equals(plain, _walkInUserName, StringComparison.OrdinalIgnoreCase))
            {
                // Walk-ins are matched by decoded name before any type check, so a walk-in row of
                // any UserType is skipped here.
                stats.skippedWalkIn++;
                continue;
            }

            // UserType is not CType: 1=walk-in, 2=member, 3=owner, 4=staff, 5=combo card.
            if (userType == _userTypeOwner)
            {
                // The walk-in is skipped before this, so here it is the owner account itself and maps to "admin" (no local record needed).
                _staffIdByUserId[userId] = _adminId;
                stats.skippedAdmin++;
            }
            else if (userType == _userTypeComboCard)
            {
                stats.skippedComboCards++; // Combo-card accounts are not brought over.
            }
            else if (userType == _userTypeStaff)
            {
                // Staff have no wallet.
                if (row.getLong("Status") == 0)
                    stats.skippedDeletedStaff++; // Deleted staff (Status=0) are not imported.
                else
                    addStaff(row, plain, userId, liveStaffIds, staffRights);
            }
            else if (cType == _cTypeMember && userType == _userTypeMember)
            {
                // Only CType 6 with UserType 2 becomes a member. A seat-type row without a MAC
                // goes through these UserType checks like any other account, and any row not
                // matched above reaches the warning below.
                addMember(row, plain, userId, wallets, liveLoginIds);
            }
            else
            {
                warn($"Unknown account kind, so it is not brought over. " +
                    $"(UserId={userId}, CType={cType}, UserType={userType})");
            }
        }

        // Counts come from the plan lists, so skipped and colliding accounts are left out.
        stats.members = _plan.members.Count;
        stats.staff = _plan.staff.Count;
        if (stats.noPasswordMembers > 0)
            warn($"{stats.noPasswordMembers} members have no old password hash and cannot sign in " +
                $"at a seat. Staff must set new passwords under member management.");
        if (stats.walletDriftMembers > 0)
            warn($"{stats.walletDriftMembers} members had two balance values that disagreed inside FNET " +
                $"(total difference {stats.walletDriftTotal}). The value the counter showed (RemainMoney) was taken.");
    }

    /// <summary>FNET wallets (`wallettb`, main and sub/bonus balances) by member UserId.</summary>
    Dictionary<long, (long main, long bonus)> readWallets()
    {
        // A userid of zero or below is ignored; a repeated userid keeps the last row read.
        var dict = new Dictionary<long, (long, long)>();
        foreach (var w in _source.open("wallettb").rows())
        {
            long userId = w.getLong("userid");
            if (userId <= 0) continue;
            dict[userId] = (w.getLong("main"), w.getLong("sub"));
        }
        return dict;
    }

    /// <summary>Adds a member, its balance split from RemainMoney with the bonus side from wallettb.</summary>
    void addMember(FnetRow row, string plain, long userId,
        Dictionary<long, (long main, long bonus)> wallets, HashSet<string> liveLoginIds)
    {
        // Status 0 marks a deleted member, which is still imported but given a deletedDate.
        bool deleted = row.getLong("Status") == 0;
        string loginId = ClientAccount.normalizeLoginId(plain);
        // A login id that normalizes to empty, or is longer than 20 characters, is replaced by
        // fnet plus the UserId, e.g. fnet1234. Deleted members never enter liveLoginIds, so they
        // keep their id even when a live account uses it.
        if (loginId.Length == 0 || loginId.Length > 20)
            loginId = $"fnet{userId}";
        // Two live accounts cannot hold one login id (the DB index is unique). Deleted accounts do not hold ids.
        if (!deleted && !liveLoginIds.Add(loginId))
        {
            string replacement = $"fnet{userId}";
            warn($"The login id '{loginId}' collides, so it is stored as '{replacement}'. (UserId={userId})");
            loginId = replacement;
            liveLoginIds.Add(loginId);
        }

        string id = newId();
        _memberIdByUserId[userId] = id;
        _loginIdByUserId[userId] = loginId;

        // Only a value that isLegacyHash accepts is kept, in pwLegacy. Anything else leaves the
        // member without a usable password and is counted.
        string pw = row.getText("Password").Trim();
        bool hasLegacyHash = Lanrenor.ClientAccountCredential.isLegacyHash(pw);
        if (!hasLegacyHash) stats.noPasswordMembers++;

        // RemainMoney is what the counter showed; the bonus side is wallettb's, capped at RemainMoney. Negative values count as 0.
        bool hasWallet = wallets.TryGetValue(userId, out var wallet);
        // RemainMoney 50000 with wallettb main 40000 and sub 15000 gives bonus 15000 and main
        // 35000. The two sources differ by 5000, so the member counts toward walletDriftMembers
        // and the total grows by 5000. With no wallettb row, the whole balance is main.
        long walletBonus = hasWallet ? Math.Max(0, wallet.bonus) : 0;
        long remain = Math.Max(0, row.getLong("RemainMoney"));
        long bonus = Math.Min(walletBonus, remain);
        long main = remain - bonus;
        if (hasWallet && remain != wallet.main + wallet.bonus)
        {
            stats.walletDriftMembers++;
            stats.walletDriftTotal += Math.Abs(remain - (wallet.main + wallet.bonus));
        }
        // This split balance is what buildLedger reconciles the member's history to.
        _walletByUserId[userId] = (main, bonus);

        // usedTotal is charged plus bonus paid, minus transferred out, minus the current balance,
        // floored at 0: 200000 + 20000 − 10000 − 50000 = 160000.
        long chargedNet = Math.Max(0, row.getLong("MoneyPaid"));
        long bonusPaidNet = Math.Max(0, row.getLong("FreeMoney"));
        long transferredOut = Math.Max(0, row.getLong("MoneyTransfer"));
        long usedTotal = Math.Max(0, chargedNet + bonusPaidNet - transferredOut - (main + bonus));
        var account = new ClientAccount
        {
            _id = id,
            _storeId = _storeId,
            loginId = loginId,
            pwHash = "",
            // Old hashes are kept under their own field; `pwHash` stays empty.
            pwLegacy = hasLegacyHash ? pw : null,
            unifiedId = null!, // No unified account; an empty id can't be stored as an ObjectId.
            name = reencryptPii(row.getText("firstname")) ?? "",
            phone = reencryptPii(row.getText("Phone")),
            email = reencryptPii(row.getText("Email")),
            _memberGroupId = _memberGroupId,
            walletMain = main,
            walletBonus = bonus,
            chargedNet = chargedNet,
            bonusPaidNet = bonusPaidNet,
            usedTotal = usedTotal,
            transferredOut = transferredOut,
            registerDate = row.getDate("RecordDate") is { } createdAt ? FnetRow.toUtc(createdAt) : _importedAt,
        };
        if (row.getDate("LastLoginDate") is { } loginDate) account.lastLoginDate = FnetRow.toUtc(loginDate);
        if (deleted)
        {
            // Each deleted member gets a deletedDate one millisecond earlier than the one before
            // (import time −1 ms, −2 ms, and so on), so deleted members get distinct timestamps in
            // row order.
            account.deletedDate = _importedAt.AddMilliseconds(-++_deletedSequence);
            stats.deletedMembers++;
        }
        // The wallet signature is computed from the finished account, after balances and dates are
        // set.
        account.walletSig = Wallet.signWallet(account);
        _plan.members.Add(account);
    }

    /// <summary>
    /// Counter for the millisecond offsets on deletedDate; it only grows during a build.
    /// </summary>
    int _deletedSequence;
    const int _maxChargeUnits = 24; // Store-settings charge buttons filter to 24 entries.

    /// <summary>Adds a staff account: no wallet, permissions copied from FNET when available.</summary>
    void addStaff(FnetRow row, string plain, long userId, HashSet<string> staffIds, Dictionary<long, HashSet<string>>? rights)
    {
        // The staff id is the normalized decoded user name, or fnet plus the UserId when that is
        // empty. Unlike member ids, it has no length limit.
        string staffId = ClientAccount.normalizeLoginId(plain);
        if (staffId.Length == 0) staffId = $"fnet{userId}";
        if (staffId == _adminId) // The implicit admin account must not shadow staff data.
        {
            _staffIdByUserId[userId] = _adminId;
            stats.skippedAdmin++;
            return;
        }
        // A second staff row with the same id is dropped and gets no _staffIdByUserId entry, so
        // its work history resolves to no counter account.
        if (!staffIds.Add(staffId))
        {
            warn($"The staff id '{staffId}' collides, so it is not brought over. (UserId={userId})");
            return;
        }
        _staffIdByUserId[userId] = staffId; // Staff can appear as work-history counter ids in reports.

        // The stored password is kept only when it is a legacy hash.
        string pw = row.getText("Password").Trim();
        // RecordDate serves as both the work start and the registration date. Without it,
        // workStartDate is null and registration uses the import time.
        var workStart = row.getDate("RecordDate");
        _plan.staff.Add(new Account
        {
            _id = staffId,
            pw = "",
            // Legacy hash only, as for members.
            pwLegacy = Lanrenor.ClientAccountCredential.isLegacyHash(pw) ? pw : null,
            name = reencryptPii(row.getText("firstname")),
            email = reencryptPii(row.getText("Email")),
            phone = reencryptPii(row.getText("Phone")),
            workStartDate = workStart != null ? FnetRow.toUtc(workStart.Value) : null,
            infoProvideConsent = false,
            registrationDate = workStart != null ? FnetRow.toUtc(workStart.Value) : _importedAt,
            permissions = mapStaffRights(rights, userId), // FNET rights to keys; defaults when the rights file is absent.
            permissionsRev = 5,       // Already in the new tree — no zero-default migration runs.
        });
    }

    /// <summary>
    /// Staff permission rows from `righttb`. Absent when the file is, for a
    /// database that never opened staff management.
    /// </summary>
    Dictionary<long, HashSet<string>>? readStaffRights()
    {
        // A missing table gives null, so mapStaffRights falls back to the defaults. An empty table
        // gives an empty map instead, and staff then get only the default keys that have no codes.
        var reader = _source.tryOpenOptional("righttb");
        if (reader == null) return null;
        var dict = new Dictionary<long, HashSet<string>>();
        foreach (var row in reader.rows())
        {
            string code = row.getText("FunctionCode").Trim();
            if (code.Length == 0) continue;
            long userId = row.getLong("UserId");
            // Codes are grouped per UserId, and the set collapses duplicates.
            if (!dict.TryGetValue(userId, out var codes)) dict[userId] = codes = new(StringComparer.Ordinal);
            codes.Add(code);
        }
        return dict;
    }

    /// <summary>
    /// Permission keys for a staff account. With no rights file the defaults apply; otherwise a key
    /// with codes is on when any of its codes is present, and a key without codes takes its default.
    /// </summary>
    List<string> mapStaffRights(Dictionary<long, HashSet<string>>? rights, long userId)
    {
        // With rights present, a staff member with no rows still gets every key that has no FNET
        // codes and is on by default. Holding only code 121 turns on both seat.update and
        // seat.power, since both list it.
        if (rights == null) return Permission.defaults.ToList();
        rights.TryGetValue(userId, out var codes);
        return Permission.normalize(Permission.leaves
            .Where(node => _rightCodes.TryGetValue(node.key, out var keyCodes)
                ? codes != null && keyCodes.Any(codes.Contains)
                : node.isDefault)
            .Select(node => node.key));
    }

    /// <summary>
    /// FNET right codes per permission key. A key is on when any of its codes is present,
    /// so the codes of one button always travel together.
    /// </summary>
    static readonly Dictionary<string, string[]> _rightCodes = new()
    {
        ["seat.memberLogin"] = ["101", "102"],
        ["seat.staffOpen"] = ["15"],
        ["seat.move"] = ["94321"],
        ["seat.forceEnd"] = ["94311"],
        ["seat.update"] = ["121", "131", "141"],
        ["seat.power"] = ["121", "131"],
        ["seat.layout"] = ["9211", "9212", "9213"],
        ["member.edit"] = ["22", "223"],
        ["member.password"] = ["222"],
        ["member.group"] = ["224"],
        ["member.delete"] = ["23"],
        ["wallet.chargeRevoke"] = ["26"],
        ["wallet.transfer"] = ["25"],
        ["wallet.refund"] = ["43"],
        ["combo.cancel"] = ["43"],
        ["report.daily"] = ["931"],
        ["report.transactions"] = ["42", "900004"],
        ["report.productSales"] = ["934"],
        ["report.revenue"] = ["9311", "935", "931041", "931043"],
        ["log.system"] = ["900003"],
        ["store.operation"] = ["9211", "9212", "9213"],
        ["store.feeSeat"] = ["9411", "9412", "9413", "9414", "51", "52", "53", "54"],
        ["store.feeCombo"] = ["6011", "6012", "6013"],
        ["store.feePolicy"] = ["9221"],
        ["store.printer"] = ["6660"],
    };

    /// <summary>Store settings from `intoptiontb`: charge units and the minimum charge, then the receipt printer.</summary>
    void buildStoreSettings()
    {
        // Option names match ignoring case, and a repeated name keeps the last value read.
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _source.open("intoptiontb").rows())
        {
            string name = row.getText("OptionName").Trim();
            if (name.Length > 0) options[name] = row.getText("Value").Trim();
        }

        if (options.TryGetValue("moneyunits", out var units))
        {
            // The value 20000, 10000,abc,10000,5000 gives 5000, 10000, 20000: unparsable and
            // non-positive entries drop, duplicates merge, the rest sort ascending, and at most 24
            // are kept. An empty result leaves the plan's charge units untouched.
            var chargeUnits = units.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(i => long.TryParse(i, out long v) ? v : 0)
                .Where(i => i > 0)
                .Distinct()
                .OrderBy(i => i)
                .Take(_maxChargeUnits)
                .ToList();
            if (chargeUnits.Count > 0) _plan.chargeUnits = chargeUnits;
        }

        // PriceMinForMem is tried before PriceMin, and the first positive whole number wins. With
        // neither, minimumCharge keeps its plan default.
        foreach (var key in new[] { "PriceMinForMem", "PriceMin" })
        {
            if (options.TryGetValue(key, out var text) && long.TryParse(text, out long minimum) && minimum > 0)
            {
                _plan.minimumCharge = minimum;
                break;
            }
        }
        buildReceiptPrinter();
    }

    /// <summary>The active receipt printer from `printertb` (type 1 = 80 mm, preferred; type 2 = 58 mm).</summary>
    void buildReceiptPrinter()
    {
        var reader = _source.tryOpenOptional("printertb");
        if (reader == null) return;
        // Only active rows with a name and type 1 or 2 qualify. The ordering puts type 1 first,
        // and OrderBy keeps row order within a type, so the first qualifying 80 mm printer wins.
        var printer = reader.rows()
            .Select(i => (name: i.getText("PrinterName").Trim(), type: i.getLong("Type"), active: i.getLong("Active")))
            .Where(i => i.active != 0 && i.name.Length > 0 && (i.type == 1 || i.type == 2))
            .OrderBy(i => i.type == 1 ? 0 : 1)
            .FirstOrDefault();
        // FirstOrDefault on an empty sequence yields a default tuple whose name is null; that is
        // how no match is detected.
        if (printer.name == null) return;
        stats.receiptPrinter = printer.name;
        // A qualifying type other than 2 can only be 1, so it maps to 80.
        stats.receiptPaperMm = printer.type == 2 ? 58 : 80;
    }

    /// <summary>Units (`serviceunittb`), categories (`servicegrouptb`) and products (`servicetb`).</summary>
    void buildCatalog()
    {
        int unitOrder = 0;
        var unitNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Unit names are trimmed, cut to 32 and deduplicated ignoring case. A unit row that
        // repeats an earlier name is skipped and its FNET ID gets no mapping, so products pointing
        // at it fall back to the text match below.
        foreach (var row in _source.open("serviceunittb").rows())
        {
            string name = cut(row.getText("Unit"), 32);
            if (name.Length == 0 || !unitNames.Add(name)) continue;
            string id = newId();
            _unitIdByUnitId[row.getLong("ID")] = id;
            _plan.productUnits.Add(new ProductUnit
            {
                _id = id,
                _storeId = _storeId,
                name = name,
                sortOrder = unitOrder++,
                registerDate = _importedAt,
            });
            _unitNameById[id] = name;
        }

        var groupNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var groups = new List<(long id, string name, long isOrder)>();
        foreach (var row in _source.open("servicegrouptb").rows())
        {
            string name = cut(row.getText("ServiceGroupName"), 32);
            if (name.Length == 0 || !groupNames.Add(name)) continue;
            groups.Add((row.getLong("ID"), name, row.getLong("IsOrder")));
        }

        int categoryOrder = 0;
        // Categories are ordered by IsOrder, then by FNET ID, and numbered in that order; IsOrder
        // itself is not stored.
        foreach (var (groupId, name, _) in groups.OrderBy(i => i.isOrder).ThenBy(i => i.id))
        {
            string id = newId();
            _categoryIdByGroupId[groupId] = id;
            _plan.productCategories.Add(new ProductCategory
            {
                _id = id,
                _storeId = _storeId,
                name = name,
                sortOrder = categoryOrder++,
                registerDate = _importedAt,
            });
        }

        var productNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int productOrder = 0;
        foreach (var row in _source.open("servicetb").rows())
        {
            long serviceId = row.getLong("ServiceId");
            // When resolveProductName drops a row, its ServiceId has no product id, so bundles and
            // sales of it are skipped later.
            string? name = resolveProductName(row, productNames);
            if (name == null) continue;
            string id = newId();
            _productIdByServiceId[serviceId] = id;

            var categories = new List<ProductCategoryRef>();
            // A product gets at most one category, and none when its group was a skipped duplicate
            // or is missing.
            if (_categoryIdByGroupId.TryGetValue(row.getLong("ServiceGroupID"), out string? categoryId))
                categories.Add(new ProductCategoryRef { _categoryId = categoryId });

            // An unknown UnitID gives null; the product's own Unit text is then matched by name
            // against the imported units, and no match leaves the unit empty.
            string? unitId = _unitIdByUnitId.GetValueOrDefault(row.getLong("UnitID"));
            if (unitId == null)
            {
                string unitName = cut(row.getText("Unit"), 32);
                unitId = _plan.productUnits.FirstOrDefault(i => string.Equals(i.name, unitName, StringComparison.OrdinalIgnoreCase))?._id;
            }

            // The price is truncated from the decimal and clamped to 0 through 99999999. An active
            // FNET product gets isActive null rather than true, and only an inactive one gets
            // false.
            var product = new Product
            {
                _id = id,
                _storeId = _storeId,
                name = name,
                categories = categories,
                _unitId = unitId,
                listPrice = Math.Clamp((long)row.getDecimal("ServicePrice"), 0, 99999999),
                sortOrder = productOrder++,
                isActive = row.getLong("Active") != 0 ? null : false,
                registerDate = _importedAt,
            };
            _plan.products.Add(product);
            _productById[id] = product;
            // The image is planned after the product is in _productById, because planImage sets
            // the image flags through that map.
            planImage(id, serviceId, row.getTextOrEmpty("ServiceImg"));
        }
        stats.products = _plan.products.Count;
        stats.productCategories = _plan.productCategories.Count;
        stats.productUnits = _plan.productUnits.Count;
    }

    /// <summary>
    /// The product name to store, made unique with the ServiceId when it collides.
    /// Null for FNET's channel marker rows and names that still collide.
    /// </summary>
    string? resolveProductName(FnetRow row, HashSet<string> productNames)
    {
        // Names are trimmed and cut to 50 characters before any check. A row named FFOOD (in any
        // case) with price 0 is dropped.
        long serviceId = row.getLong("ServiceId");
        string name = cut(row.getText("ServiceName"), 50);
        if (string.Equals(name, "FFOOD", StringComparison.OrdinalIgnoreCase) && row.getDecimal("ServicePrice") == 0)
        {
            warn($"This is a channel marker row FNET created, so it is not brought over. " +
                $"(ServiceId={serviceId}, name={name})");
            return null;
        }
        // An empty name becomes service plus the id, e.g. service12, and still goes through the
        // clash check.
        if (name.Length == 0) name = $"service{serviceId}";
        // On a clash the ServiceId is appended, so a second Coffee with ServiceId 9 becomes Coffee
        // #9. If that name, cut to 50, also clashes, the row is dropped. The set belongs to the
        // caller, so each pass over servicetb starts fresh, and the same row order gives the same
        // names in buildCatalog and buildImageCandidates.
        if (!productNames.Add(name))
        {
            string replacement = cut($"{name} #{serviceId}", 50);
            if (!productNames.Add(replacement))
            {
                warn($"The product name '{name}' collides, so it is not brought over. (ServiceId={serviceId})");
                return null;
            }
            warn($"The product name '{name}' collides, so it is stored as '{replacement}'.");
            name = replacement;
        }
        return name;
    }

    void planImage(string productId, long serviceId, string storedName)
    {
        // Without a file nothing changes. With one, the plan gets an image entry at revision 1 and
        // the product is flagged.
        string? path = findImagePath(serviceId, storedName);
        if (path == null) return;
        _plan.images.Add((productId, 1L, path));
        if (_productById.TryGetValue(productId, out var product))
        {
            product.hasImage = true;
            product.imageRevision = 1;
        }
    }

    /// <summary>The stored image name, then `{ServiceId}.ext`, looked up in each image folder.</summary>
    string? findImagePath(long serviceId, string? storedName)
    {
        // Names are tried in order: the stored file name, then the ServiceId with each extension,
        // e.g. 12.png and then 12.jpg. For each name, every folder is checked before the next name
        // is tried.
        if (_imageDirectories.Length == 0) return null;
        var names = new List<string>();
        string stored = (storedName ?? "").Trim();
        if (stored.Length > 0) names.Add(stored);
        foreach (var extension in _imageExtensions)
            names.Add(serviceId + extension);

        foreach (var name in names)
        {
            // Path.GetFileName strips any folder part of a stored name, so lookups stay inside the
            // image folders. A name that is only a folder gives an empty result and is skipped.
            string file = Path.GetFileName(name);
            if (file.Length == 0) continue;
            foreach (var directory in _imageDirectories)
            {
                string path = Path.Combine(directory, file);
                if (File.Exists(path)) return path;
            }
        }
        return null;
    }

    /// <summary>Every product that would be imported, with the image file found for it (if any).</summary>
    public List<FnetImageCandidate> buildImageCandidates()
    {
        // Makes its own pass over servicetb with a fresh name set and neither reads nor fills the
        // plan's products, so it does not need build to have run. resolveProductName still adds
        // its warnings to the plan.
        var candidates = new List<FnetImageCandidate>();
        var productNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _source.open("servicetb").rows())
        {
            string? name = resolveProductName(row, productNames);
            if (name == null) continue;
            long serviceId = row.getLong("ServiceId");
            candidates.Add(new FnetImageCandidate
            {
                serviceId = serviceId,
                name = name,
                sourcePath = findImagePath(serviceId, row.getTextOrEmpty("ServiceImg")),
            });
        }
        return candidates;
    }

    /// <summary>Combos (`combotb`) with their seat groups and hours (`combousagetb`) and bundled products.</summary>
    void buildCombos()
    {
        // Usage rows are grouped by ComboID in row order. Every row contributes its seat group,
        // but only the first row's hours are used below.
        var usages = new Dictionary<long, List<(long groupId, long fromHour, long toHour)>>();
        foreach (var row in _source.open("combousagetb").rows())
        {
            long comboId = row.getLong("ComboID");
            if (!usages.TryGetValue(comboId, out var list)) usages[comboId] = list = [];
            list.Add((row.getLong("MachineGroupID"), row.getLong("FromTime"), row.getLong("ToTime")));
        }

        // Bundles need _productIdByServiceId, so buildCatalog must run before this step.
        var donations = readComboDonations();
        var comboNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int order = 0;
        foreach (var row in _source.open("combotb").rows())
        {
            long fnetComboId = row.getLong("ComboID");
            string name = cut(row.getText("Name"), 32);
            if (name.Length == 0) name = $"combo{fnetComboId}";
            if (!comboNames.Add(name))
            {
                // A clashing name gets the ComboID appended and is cut to 32, e.g. Night #5. A
                // second clash drops the combo; its ComboID then has no mapping, so tickets for it
                // are skipped.
                string replacement = cut($"{name} #{fnetComboId}", 32);
                if (!comboNames.Add(replacement))
                {
                    warn($"The combo name '{name}' collides, so it is not brought over. (ComboID={fnetComboId})");
                    continue;
                }
                name = replacement;
            }

            var usage = usages.GetValueOrDefault(fnetComboId) ?? [];
            // Seat groups that were not imported map to null and are removed, and repeats
            // collapse. Each entry copies the local group's name.
            var seatGroups = usage
                .Select(i => _seatGroupIdByGroupId.GetValueOrDefault(i.groupId))
                .Where(i => i != null)
                .Distinct()
                .Select(i => new ComboSeatGroup
                {
                    _seatGroupId = i,
                    name = _plan.seatGroups.FirstOrDefault(g => g._id == i)?.name ?? "",
                })
                .ToList();
            // Whole hours become minutes clamped to 0 through 1439, so FromTime 8 and ToTime 24
            // give 480 and 1439. With no usage rows, both are 0.
            var hours = usage.Count > 0 ? usage[0] : (0, 0, 0);
            int fromMinute = (int)Math.Clamp(hours.fromHour * 60, 0, 1439);
            int toMinute = (int)Math.Clamp(hours.toHour * 60, 0, 1439);

            string id = newId();
            _comboIdByComboId[fnetComboId] = id;
            // Only the low seven bits count. All seven set means every weekday, which is stored as
            // 0 (no restriction).
            int weekdays = (int)(row.getLong("Weekday") & 0x7F);
            // Duration is clamped to 0 through 6000 minutes and validity to 1 through 366 days, so
            // a NumOfDay of 0 becomes 1.
            _plan.combos.Add(new Combo
            {
                _id = id,
                _storeId = _storeId,
                name = name,
                price = Math.Clamp((long)row.getDecimal("Price"), 0, 99999999),
                type = (int)normalizeComboType(row.getLong("Type")),
                durationMinutes = (int)Math.Clamp(row.getLong("Duration"), 0, 6000),
                validDays = (int)Math.Clamp(row.getLong("NumOfDay"), 1, 366),
                saleWeekdayMask = weekdays == 0x7F ? 0 : weekdays, // every day = no restriction
                saleFromMinute = toMinuteOfDay(row.getTime("SaleFrom")),
                saleToMinute = toMinuteOfDay(row.getTime("SaleTo")),
                fromMinute = fromMinute,
                toMinute = toMinute,
                seatGroups = seatGroups,
                products = donations.GetValueOrDefault(fnetComboId) ?? [],
                sortOrder = order++,
                isActive = row.getLong("IsStatus") != 0 ? null : false,
                registerDate = _importedAt,
            });
        }
        stats.combos = _plan.combos.Count;
        // Counts bundle lines, not quantities.
        stats.comboProducts = _plan.combos.Sum(i => i.products.Count);
    }

    /// <summary>Products bundled with combos (`combodonatetb`, optional), at most 20 lines of up to 99 each.</summary>
    Dictionary<long, List<ComboProduct>> readComboDonations()
    {
        // Without the optional table, every combo gets an empty bundle list.
        var donations = new Dictionary<long, List<ComboProduct>>();
        var reader = _source.tryOpenOptional("combodonatetb");
        if (reader == null) return donations;

        foreach (var row in reader.rows())
        {
            long comboId = row.getLong("ComboID");
            long serviceId = row.getLong("ServiceID");
            long quantity = row.getLong("Quantity");
            // Non-positive quantities are ignored without a count. Lines for a ServiceID of 0 or
            // for unimported products are counted as skipped.
            if (quantity <= 0) continue;
            if (serviceId == 0 || !_productIdByServiceId.TryGetValue(serviceId, out string? productId))
            {
                stats.skippedComboProducts++;
                continue;
            }
            if (!donations.TryGetValue(comboId, out var lines)) donations[comboId] = lines = [];
            // A product already in the combo's list has its quantity added and capped at 99, so 60
            // and then 50 gives 99. A new product beyond 20 lines is counted as skipped. The cap
            // of 99 also applies to a product's first quantity.
            var existing = lines.FirstOrDefault(i => i._productId == productId);
            if (existing != null)
                existing.quantity = (int)Math.Min(existing.quantity + quantity, 99);
            else if (lines.Count >= 20)
                stats.skippedComboProducts++;
            else
                lines.Add(new ComboProduct
                {
                    _productId = productId,
                    name = _productById.TryGetValue(productId, out var product) ? product.name : "",
                    quantity = (int)Math.Min(quantity, 99),
                });
        }

        // The log line is written only when something was read or skipped.
        if (donations.Count > 0 || stats.skippedComboProducts > 0)
            wLogger.log($"[Fnet] Read combo bundled products. (combos={donations.Count}, " +
                $"lines={donations.Values.Sum(i => i.Count)}, skipped={stats.skippedComboProducts})");
        return donations;
    }

    /// <summary>
    /// Only type 2 is treated as Duration; every other value becomes Window.
    /// </summary>
    static ComboType normalizeComboType(long type) => type == 2 ? ComboType.Duration : ComboType.Window;

    /// <summary>
    /// TotalMinutes is clamped and then truncated, so 23:59:30 gives 1439. A missing time gives 0.
    /// </summary>
    static int toMinuteOfDay(TimeSpan? value) =>
        value.HasValue ? (int)Math.Clamp(value.Value.TotalMinutes, 0, 1439) : 0;

    /// <summary>Combo tickets still valid today (`combodetailtb`), for members only.</summary>
    void buildComboTickets()
    {
        // today is the local date and is compared with ToDate's date, so a ticket that expires
        // today is still imported.
        DateTime today = DateTime.Now.Date;
        int orphans = 0;
        foreach (var row in _source.open("combodetailtb").rows())
        {
            var toDate = row.getDate("ToDate");
            if (!toDate.HasValue || toDate.Value.Date < today) continue;
            // A valid ticket whose owner is not an imported member counts as an orphan. One whose
            // combo was not imported is skipped without a count.
            if (!_memberIdByUserId.TryGetValue(row.getLong("Ownerid"), out string? accountId))
            {
                orphans++;
                continue;
            }
            if (!_comboIdByComboId.TryGetValue(row.getLong("ComboID"), out string? comboId)) continue;
            var combo = _plan.combos.FirstOrDefault(i => i._id == comboId);
            if (combo == null) continue;

            // The ticket stays valid to the last second of its ToDate: a ToDate of day D gives
            // 23:59:59 on D in local time, then converted to UTC.
            DateTime validUntil = FnetRow.toUtc(toDate.Value.Date.AddDays(1).AddSeconds(-1));
            // Type, duration, hours and seat groups are copied from the imported combo.
            // remainMinutes is the row's Duration clamped to the combo's duration for Duration
            // combos, and 0 otherwise. The ledger id comes from the voucher map that buildLedger
            // filled, so this step must follow it.
            var ticket = new ComboTicket
            {
                _id = newId(),
                _storeId = _storeId,
                _accountId = accountId,
                _comboId = comboId,
                comboName = combo.name,
                price = combo.price,
                type = combo.type,
                durationMinutes = combo.durationMinutes,
                fromMinute = combo.fromMinute,
                toMinute = combo.toMinute,
                seatGroups = combo.seatGroups,
                issuedAtUtc = row.getUtc("CreateDate", "CreateTime") ?? _importedAt,
                validUntilUtc = validUntil,
                remainMinutes = combo.getType() == ComboType.Duration
                    ? Math.Clamp(row.getLong("Duration"), 0, combo.durationMinutes)
                    : 0,
                state = 1,
                _ledgerId = _ledgerIdByVoucherId.GetValueOrDefault(row.getLong("VoucherID")),
                note = "FNET import",
            };
            // Derived from the copied hours and the end of validity.
            ticket.usableUntilUtc = ComboTicket.computeUsableUntilUtc(ticket.fromMinute, ticket.toMinute, validUntil);
            // A ticket with no ledger row for its voucher is dropped with a warning. This covers a
            // voucher id of 0 and a voucher buildLedger skipped as unpaid or as a zero amount.
            if (ticket._ledgerId == null)
                warn($"No payment voucher was found for this combo ticket, so it is not brought over. " +
                    $"(ComboDetailID={row.getLong("ComboDetailID")})");
            else
                _plan.comboTickets.Add(ticket);
        }
        stats.comboTickets = _plan.comboTickets.Count;
        stats.orphanValidCombos = orphans;
        if (orphans > 0)
            warn(string.Concat($"{orphans} combo tickets that are still valid were bought by non-members (combo cards), ",
                "so they are not brought over. Those customers have to be handled at the counter."));
    }

    /// <summary>Member product orders (`servicedetailtb`), one per voucher.</summary>
    void buildProductOrders()
    {
        // Sale lines are grouped per voucher. A line without a voucher is keyed by n, the UserId,
        // and its date and time text, so a member's lines at one date and time form one order.
        var sales = new Dictionary<string, List<FnetSaleLine>>(StringComparer.Ordinal);
        foreach (var row in _source.open("servicedetailtb").rows())
        {
            long userId = row.getLong("UserId");
            // Only members' lines for imported products are kept; the others are dropped without a
            // count.
            if (!_memberIdByUserId.ContainsKey(userId)
                || !_productIdByServiceId.TryGetValue(row.getLong("ServiceId"), out string? productId)) continue;
            long voucherId = row.getLong("VoucherId");
            string key = voucherId > 0
                ? voucherId.ToString()
                : $"n{userId}@{row.getText("ServiceDate")} {row.getText("ServiceTime")}";
            if (!sales.TryGetValue(key, out var saleLines)) sales[key] = saleLines = [];
            // Quantity is clamped to 1 through 99, and the amount is the line total truncated from
            // a decimal. Accept and ServicePaid count as 1 when absent, and a non-empty iCafeHash
            // marks a web order.
            saleLines.Add(new FnetSaleLine
            {
                userId = userId,
                voucherId = voucherId,
                productId = productId,
                quantity = (int)Math.Clamp(row.getLong("ServiceQuantity"), 1, 99),
                amount = (long)row.getDecimal("ServiceAmount"),
                at = row.getUtc("ServiceDate", "ServiceTime"),
                staffId = row.getLong("StaffId"),
                isAccepted = row.getLongOrDefault("Accept", 1) != 0,
                isPaid = row.getLongOrDefault("ServicePaid", 1) != 0,
                isWebOrder = row.getTextOrEmpty("iCafeHash").Trim().Length > 0,
            });
        }

        foreach (var (_, lines) in sales)
        {
            // Orders of more than 20 lines are skipped without a warning. The first line decides
            // the member, voucher, staff and web flag for the whole order.
            if (lines.Count == 0 || lines.Count > 20) continue;
            var first = lines[0];
            if (!_memberIdByUserId.TryGetValue(first.userId, out string? accountId)) continue;

            long voucherId = first.voucherId;
            _vouchers.TryGetValue(voucherId, out var voucher);
            bool isGift = _giftVouchers.Contains(voucherId);
            // An order counts as delivered only when every line is both accepted and paid.
            bool accepted = lines.All(i => i.isAccepted);
            bool delivered = accepted && lines.All(i => i.isPaid);

            // requestedAt is the earliest line time, else the voucher's served time, else its
            // voucher time, else the import time. A delivered order takes preparedAt from the
            // served time (or the voucher time), and deliveredAt from the voucher time, falling
            // back to preparedAt and then requestedAt.
            DateTime requestedAt = lines.Min(i => i.at) ?? voucher?.servedAt ?? voucher?.at ?? _importedAt;
            DateTime? preparedAt = delivered ? voucher?.servedAt ?? voucher?.at : null;
            DateTime? deliveredAt = delivered ? voucher?.at ?? preparedAt.GetValueOrDefault(requestedAt) : null;

            // The seat comes from the voucher's machine name. Without a voucher or a matching
            // seat, the order has no client and seat number 0.
            string? clientId = voucher == null ? null : _seatIdByName.GetValueOrDefault(voucher.machineName.Trim());
            var seat = clientId == null ? null : _seatById.GetValueOrDefault(clientId);

            // unitPrice is the line amount divided by its quantity in integer division, so 10000
            // for 3 gives 3333; the quantity is at least 1 here. A gift voucher gets pay method
            // None and kind 4; otherwise kind is 1 for web orders and 2 for the rest. State is 4
            // when delivered and 1 otherwise.
            _plan.productOrders.Add(new ProductOrder
            {
                _id = newId(),
                _storeId = _storeId,
                _accountId = accountId,
                loginId = _loginIdByUserId.GetValueOrDefault(first.userId),
                _clientId = clientId,
                seatNumber = seat?.number ?? 0,
                seatName = seat?.name,
                lines = lines.Select(i => new ProductOrderLine
                {
                    _productId = i.productId,
                    name = _productById.GetValueOrDefault(i.productId)?.name ?? "",
                    unitName = unitNameOf(i.productId),
                    unitPrice = i.quantity > 0 ? i.amount / i.quantity : i.amount,
                    quantity = i.quantity,
                }).ToList(),
                totalAmount = lines.Sum(i => i.amount),
                method = (int)(isGift ? PayMethod.None : saleMethod(voucher?.ptype ?? 0)),
                state = delivered ? 4 : 1,
                kind = isGift ? 4 : first.isWebOrder ? 1 : 2,
                autoNotes = delivered
                    ? AutoNotes.of(AutoNote.FnetImport, (string?)null)
                    : accepted
                        ? AutoNotes.of(AutoNote.FnetImport, AutoNote.FnetImportUnpaidOrder)
                        : AutoNotes.of(AutoNote.FnetImport, AutoNote.FnetImportAcceptedOrder),
                requestedAt = requestedAt,
                preparedAt = preparedAt,
                deliveredAt = deliveredAt,
                _counterAccountId = resolveStaff(first.staffId),
                _ledgerId = _ledgerIdByVoucherId.GetValueOrDefault(voucherId),
            });
        }
        stats.productOrders = _plan.productOrders.Count;
    }

    /// <summary>
    /// The named constant and 29 give Wallet, 27 gives Bank and 28 gives Qr. Any other value gives
    /// Cash, including the 0 used when there is no voucher.
    /// </summary>
    static PayMethod saleMethod(long ptype) => ptype switch
    {
        _ptypeOffsetPair or 29 => PayMethod.Wallet,
        27 => PayMethod.Bank,
        28 => PayMethod.Qr,
        _ => PayMethod.Cash,
    };

    string? unitNameOf(string productId)
    {
        // Goes from the product to its unit id to the unit name, and gives null when either link
        // is missing.
        string? unitId = _productById.GetValueOrDefault(productId)?._unitId;
        return unitId != null ? _unitNameById.GetValueOrDefault(unitId) : null;
    }

    /// <summary>
    /// A new ObjectId as a 24-character hex string, so every planned record gets a fresh id
    /// unrelated to FNET's keys.
    /// </summary>
    static string newId() => ObjectId.GenerateNewId().ToString();

    /// <summary>
    /// Both null and empty map to null.
    /// </summary>
    static string? emptyToNull(string value) => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>Decrypts FNET's stored personal data and encrypts it with the local key.</summary>
    static string? reencryptPii(string stored)
    {
        // Text that decrypts to null or to blanks only yields null, leaving the field empty. When
        // encryptStr returns null, the decrypted text itself is returned.
        string? plain = FnetCrypto.decryptPii(stored)?.Trim();
        if (string.IsNullOrEmpty(plain)) return null;
        return Global.encDec.encryptStr(plain) ?? plain;
    }

    static string cut(string? value, int max)
    {
        // Trims first, then keeps at most max characters; null becomes empty.
        string text = (value ?? "").Trim();
        return text.Length > max ? text[..max] : text;
    }

    void warn(string text)
    {
        // Each warning goes both to the plan, for the caller to show, and to the log with an
        // [Fnet] prefix.
        _plan.warnings.Add(text);
        wLogger.log("[Fnet] " + text);
    }

    /// <summary>
    /// The ledger: member wallet movements (`ballance`) and seat usage (`systemlogtb`) per member,
    /// then paid vouchers (`paymenttb`) that moved no wallet.
    /// </summary>
    void buildLedger()
    {
        // The voucher table is kept in _vouchers for buildProductOrders. walletVoucherIds collects
        // every voucher a ballance row points at, including rows skipped later, so those vouchers
        // never become standalone ledger rows below.
        var vouchers = _vouchers = readVouchers();
        var walletVoucherIds = new HashSet<long>();
        var byMember = new Dictionary<long, List<WalletEvent>>();
        // Groups events per member and creates each list on first use, so every list passed to
        // emitMemberLedger holds at least one event.
        void add(long userId, WalletEvent walletEvent)
        {
            if (!byMember.TryGetValue(userId, out var events)) byMember[userId] = events = [];
            events.Add(walletEvent);
        }

        foreach (var row in _source.open("ballance").rows())
        {
            long voucherId = row.getLong("PaymentId");
            if (voucherId > 0) walletVoucherIds.Add(voucherId);
            long userId = row.getLong("UserId");
            // Movements of non-members, and ptypes that mapWalletPtype does not carry, are counted
            // as skipped.
            if (!_memberIdByUserId.ContainsKey(userId))
            {
                stats.skippedLedgerRows++;
                continue;
            }
            long main = row.getLong("ValueMain");
            long bonus = row.getLong("ValueSub");
            // For charge-like types the sign picks the direction: ptype 4 with ValueMain −10000 is
            // a cash ChargeRevoke. The direction of a transfer follows the sign of main, and a
            // bonus follows the sign of ValueSub.
            var mapped = mapWalletPtype(row.getLong("ptype"), main, bonus);
            if (mapped == null)
            {
                stats.skippedLedgerRows++;
                continue;
            }
            // The event time is Recorddate, else the voucher's time, else the import time. The
            // counter comes from the voucher's staff, and the note is cut to 200 characters.
            vouchers.TryGetValue(voucherId, out var voucher);
            add(userId, new WalletEvent
            {
                at = row.getUtc("Recorddate") ?? voucher?.at ?? _importedAt,
                type = mapped.Value.type,
                method = mapped.Value.method,
                mainDelta = main,
                bonusDelta = bonus,
                counter = resolveStaff(voucher?.staffId ?? 0),
                note = cut(row.getText("Note"), 200),
                voucherId = voucherId,
            });
        }

        foreach (var row in _source.open("systemlogtb").rows())
        {
            // Seat usage with a positive MoneyUsed becomes a Use event that lowers main by that
            // amount; 8000 used gives a main delta of −8000. Usage events carry no voucher.
            long used = row.getLong("MoneyUsed");
            if (used <= 0) continue;
            long userId = row.getLong("UserId");
            if (!_memberIdByUserId.ContainsKey(userId)) continue;
            add(userId, new WalletEvent
            {
                at = row.getUtc("EnterDate", "EnterTime") ?? _importedAt,
                type = LedgerType.Use,
                method = PayMethod.None,
                mainDelta = -used,
                bonusDelta = 0,
                autoNotes = AutoNotes.of(AutoNote.FnetImport, AutoNote.FnetImportUsage),
            });
        }

        // A member with no events gets no ledger rows, not even an opening row, even when the
        // balance is non-zero.
        foreach (var (userId, events) in byMember)
            emitMemberLedger(_memberIdByUserId[userId], events, _walletByUserId.GetValueOrDefault(userId));

        // A voucher tied to no wallet movement becomes one ledger row when its type maps, its
        // amount is non-zero and it is paid. A voucher whose user is not a member gets no account
        // and counts as a walk-in ledger.
        foreach (var (voucherId, voucher) in vouchers)
        {
            if (walletVoucherIds.Contains(voucherId)) continue;
            // Only product, combo and walk-in fee types map, each to a fixed pay method.
            var mapped = mapSalePtype(voucher.ptype);
            if (mapped == null || voucher.amount == 0 || !voucher.isPaid)
            {
                stats.skippedLedgerRows++;
                continue;
            }
            string? accountId = _memberIdByUserId.GetValueOrDefault(voucher.userId);
            if (accountId == null) stats.walkInLedgers++;
            var ledger = new Ledger
            {
                _id = newId(),
                _storeId = _storeId,
                _accountId = accountId,
                type = (int)mapped.Value.type,
                method = (int)mapped.Value.method,
                amount = voucher.amount,
                _counterAccountId = resolveStaff(voucher.staffId),
                note = cut(voucher.note, 200),
                recordDate = voucher.at ?? _importedAt,
            };
            // Signed after every field is set; the id is then recorded for combo tickets and
            // orders.
            ledger.sig = Wallet.signLedger(ledger);
            _plan.ledgers.Add(ledger);
            _ledgerIdByVoucherId[voucherId] = ledger._id;
        }
        // Counts every row: wallet, opening and voucher rows alike.
        stats.ledgers = _plan.ledgers.Count;
    }

    /// <summary>
    /// A member's ledger in time order, with balances worked back from the current wallet. What the
    /// history does not explain becomes one opening row before the first event.
    /// </summary>
    void emitMemberLedger(string accountId, List<WalletEvent> events, (long main, long bonus) wallet)
    {
        // Events are sorted by time, then walked backwards from the current balance. after[i] is
        // the balance after event i, and subtracting each delta gives the balance before it. A
        // balance of 30000 with events +50000 then −20000 gives after values 50000 and 30000 and a
        // start of 0; a balance of 40000 would leave 10000 unexplained.
        events.Sort((a, b) => a.at.CompareTo(b.at));
        var after = new (long main, long bonus)[events.Count];
        long main = wallet.main;
        long bonus = wallet.bonus;
        for (int i = events.Count - 1; i >= 0; i--)
        {
            after[i] = (main, bonus);
            main -= events[i].mainDelta;
            bonus -= events[i].bonusDelta;
        }

        // A non-zero starting balance becomes an Adjust row one second before the first event,
        // with deltas equal to its after values.
        if (main != 0 || bonus != 0)
        {
            var opening = new Ledger
            {
                _id = newId(),
                _storeId = _storeId,
                _accountId = accountId,
                type = (int)LedgerType.Adjust,
                mainDelta = main,
                bonusDelta = bonus,
                mainAfter = main,
                bonusAfter = bonus,
                autoNotes = AutoNotes.of(AutoNote.FnetImport, AutoNote.FnetImportOpening),
                recordDate = events[0].at.AddSeconds(-1),
            };
            opening.sig = Wallet.signLedger(opening);
            _plan.ledgers.Add(opening);
            stats.adjustLedgers++;
        }

        // Rows are emitted in time order. When several events share a voucher, it maps to the last
        // of them.
        for (int i = 0; i < events.Count; i++)
        {
            var walletEvent = events[i];
            var ledger = new Ledger
            {
                _id = newId(),
                _storeId = _storeId,
                _accountId = accountId,
                type = (int)walletEvent.type,
                method = (int)walletEvent.method,
                mainDelta = walletEvent.mainDelta,
                bonusDelta = walletEvent.bonusDelta,
                mainAfter = after[i].main,
                bonusAfter = after[i].bonus,
                _counterAccountId = walletEvent.counter,
                note = walletEvent.note,
                autoNotes = walletEvent.autoNotes,
                recordDate = walletEvent.at,
            };
            ledger.sig = Wallet.signLedger(ledger);
            _plan.ledgers.Add(ledger);
            if (walletEvent.voucherId > 0) _ledgerIdByVoucherId[walletEvent.voucherId] = ledger._id;
        }
    }

    /// <summary>Payment vouchers (`paymenttb`) by VoucherId; gift vouchers are noted on the way.</summary>
    Dictionary<long, Voucher> readVouchers()
    {
        var vouchers = new Dictionary<long, Voucher>();
        foreach (var row in _source.open("paymenttb").rows())
        {
            // Ids of 0 or below are ignored. A repeated id overwrites the earlier entry, while the
            // gift set keeps any id ever seen with the gift type.
            long voucherId = row.getLong("VoucherId");
            if (voucherId <= 0) continue;
            if (row.getLong("PaymentType") == _ptypeGift) _giftVouchers.Add(voucherId);
            string note = row.getText("Note");
            // An empty Note falls back to UserNote.
            if (note.Length == 0) note = row.getText("UserNote");
            // at and servedAt are UTC values built from date and time column pairs. A missing
            // ServicePaid column counts as paid.
            vouchers[voucherId] = new Voucher
            {
                userId = row.getLong("UserId"),
                ptype = row.getLong("PaymentType"),
                amount = (long)row.getDecimal("Amount"),
                staffId = row.getLong("StaffId"),
                at = row.getUtc("VoucherDate", "VoucherTime"),
                servedAt = row.getUtcOrNull("ServeDate", "ServeTime"),
                isPaid = row.getLongOrDefault("ServicePaid", 1) != 0,
                note = note,
                machineName = row.getText("MachineName"),
            };
        }
        return vouchers;
    }

    /// <summary>
    /// Ids of 0 or below, and unknown staff, give null; the owner gives admin.
    /// </summary>
    string? resolveStaff(long staffId) => staffId <= 0 ? null : _staffIdByUserId.GetValueOrDefault(staffId);

    /// <summary>Ledger type and pay method of a wallet movement (`ballance.ptype`); null for kinds not carried over.</summary>
    static (LedgerType type, PayMethod method)? mapWalletPtype(long ptype, long main, long bonus) => ptype switch
    {
        4 => (main >= 0 ? LedgerType.Charge : LedgerType.ChargeRevoke, PayMethod.Cash),
        5 => (LedgerType.Adjust, PayMethod.None),
        8 => main < 0 ? (LedgerType.TransferOut, PayMethod.None) : (LedgerType.TransferIn, PayMethod.None),
        11 => (bonus >= 0 ? LedgerType.Bonus : LedgerType.BonusRevoke, PayMethod.None),
        12 => (LedgerType.Charge, PayMethod.Cash),
        20 => (main >= 0 ? LedgerType.Charge : LedgerType.ChargeRevoke, PayMethod.Bank),
        24 => (LedgerType.ComboSale, PayMethod.Wallet),
        26 => (main >= 0 ? LedgerType.Charge : LedgerType.ChargeRevoke, PayMethod.Qr),
        29 => (LedgerType.ProductSale, PayMethod.Wallet),
        33 => (LedgerType.Refund, PayMethod.Cash),
        34 => (LedgerType.Refund, PayMethod.Bank),
        35 => (LedgerType.Refund, PayMethod.Qr),
        _ => null,
    };

    /// <summary>Ledger type and pay method of a voucher that moved no wallet; null for kinds not carried over.</summary>
    static (LedgerType type, PayMethod method)? mapSalePtype(long ptype) => ptype switch
    {
        1 or 2 => (LedgerType.ProductSale, PayMethod.Cash),
        17 => (LedgerType.ComboSale, PayMethod.Cash),
        23 => (LedgerType.ComboSale, PayMethod.Bank),
        25 => (LedgerType.ComboSale, PayMethod.Qr),
        27 => (LedgerType.ProductSale, PayMethod.Bank),
        28 => (LedgerType.ProductSale, PayMethod.Qr),
        30 => (LedgerType.WalkInFee, PayMethod.Cash),
        31 => (LedgerType.WalkInFee, PayMethod.Bank),
        32 => (LedgerType.WalkInFee, PayMethod.Qr),
        _ => null,
    };

    /// <summary>
    /// Seat usage logs (`systemlogtb`, status 1‒4). A session with no end, or one running past the
    /// next session on the same seat, ends where the next begins; the last one ends at the latest time seen.
    /// </summary>
    void buildClientLogs()
    {
        // Only status 1 to 4 rows with an enter time are used. latest tracks the newest enter or
        // end time over all of them, including unknown seats, and is used to close open sessions
        // later.
        var logsBySeat = new Dictionary<string, List<FnetSeatLog>>(StringComparer.OrdinalIgnoreCase);
        int unknownSeat = 0;
        DateTime latest = DateTime.MinValue;
        foreach (var row in _source.open("systemlogtb").rows())
        {
            long status = row.getLong("Status");
            if (status < 1 || status > 4) continue;
            var enter = row.getUtc("EnterDate", "EnterTime");
            if (!enter.HasValue) continue;
            var end = row.getUtc("EndDate", "EndTime");
            if (enter.Value > latest) latest = enter.Value;
            if (end.HasValue && end.Value > latest) latest = end.Value;
            string machineName = row.getText("MachineName").Trim();
            // A machine name with no imported seat counts as unknown. That includes seats left out
            // for having no IP or a colliding IP.
            if (machineName.Length == 0 || !_seatIdByName.ContainsKey(machineName))
            {
                unknownSeat++;
                continue;
            }
            if (!logsBySeat.TryGetValue(machineName, out var seatLogs)) logsBySeat[machineName] = seatLogs = [];
            seatLogs.Add(new FnetSeatLog
            {
                logId = row.getLong("SystemLogId"),
                status = status,
                userId = row.getLong("UserId"),
                enter = enter.Value,
                end = end,
            });
        }

        foreach (var (machineName, logs) in logsBySeat)
        {
            string clientId = _seatIdByName[machineName];
            var seat = _seatById.GetValueOrDefault(clientId);
            // Logs are ordered by SystemLogId, not by time, and each end is capped by the next
            // log's start. A session from 10:00 ending at 13:00, followed by one at 12:00, ends at
            // 12:00, and so does an open one. When the next start is earlier than this one,
            // nothing changes.
            logs.Sort((a, b) => a.logId.CompareTo(b.logId));
            for (int i = 0; i < logs.Count; i++)
            {
                var log = logs[i];
                DateTime? end = log.end;
                if (i + 1 < logs.Count)
                {
                    DateTime next = logs[i + 1].enter;
                    if (next >= log.enter && (!end.HasValue || end.Value > next)) end = next;
                }
                else if (!end.HasValue)
                {
                    // The last open session ends at the latest time seen, or at its own start if
                    // nothing later was seen.
                    end = latest > log.enter ? latest : log.enter;
                }

                // Only member sessions get an account and a login id.
                string? accountId = _memberIdByUserId.GetValueOrDefault(log.userId);
                _plan.clientLogs.Add(new ClientLog
                {
                    _id = newId(),
                    _storeId = _storeId,
                    _clientId = clientId,
                    seatNumber = seat?.number ?? 0,
                    seatName = seat?.name,
                    state = (int)log.status,
                    _accountId = accountId,
                    loginId = accountId == null ? null : _loginIdByUserId.GetValueOrDefault(log.userId),
                    enterDate = log.enter,
                    endDate = end,
                });
            }
            var last = logs.Count > 0 ? logs[^1] : null;
            // A seat counts as in use when its last log has status 3 and no recorded end. The
            // check uses the raw end, not the filled-in one.
            if (last != null && last.status == 3 && !last.end.HasValue) stats.inUseSeats++;
        }

        stats.clientLogs = _plan.clientLogs.Count;
        if (unknownSeat > 0)
            warn(string.Concat($"{unknownSeat} seat usage records are not brought over because the seat was not found ",
                "(records of deleted seats)."));
        if (stats.inUseSeats > 0)
            warn(string.Concat($"{stats.inUseSeats} seats are in use at import time. Balances come over as they are ",
                "and those customers simply sign in again after the import."));
    }

    /// <summary>
    /// One servicedetailtb row held for grouping into an order. userId and voucherId are FNET keys,
    /// and productId is the local id.
    /// </summary>
    sealed class FnetSaleLine
    {
        public long userId;
        public string productId = "";
        public int quantity;
        public long amount;
        public long voucherId;
        public DateTime? at;
        public long staffId;
        public bool isAccepted;
        public bool isPaid;
        public bool isWebOrder;
    }

    /// <summary>
    /// The fields of one paymenttb row that the ledger, ticket and order steps need; ptype holds
    /// PaymentType.
    /// </summary>
    sealed class Voucher
    {
        public long userId;
        public long ptype;
        public long amount;
        public long staffId;
        public DateTime? at;
        public DateTime? servedAt;
        public bool isPaid;
        public string note = "";
        public string machineName = "";
    }

    /// <summary>
    /// One wallet movement before it becomes a ledger row. Deltas are signed, counter is a local
    /// staff id, and voucherId is 0 for usage events.
    /// </summary>
    sealed class WalletEvent
    {
        public DateTime at;
        public LedgerType type;
        public PayMethod method;
        public long mainDelta;
        public long bonusDelta;
        public string? counter;
        public string? note;
        public List<AutoNoteItem>? autoNotes;
        public long voucherId;
    }

    /// <summary>
    /// One usable systemlogtb session, with enter and end in UTC; end is null when no end was
    /// recorded.
    /// </summary>
    sealed class FnetSeatLog
    {
        public long logId;
        public long status;
        public long userId;
        public DateTime enter;
        public DateTime? end;
    }

    // Extensions tried for `{ServiceId}.ext` image files.
    static readonly string[] _imageExtensions = [".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif"];
}
