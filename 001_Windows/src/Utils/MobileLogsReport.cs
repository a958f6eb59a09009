/*
 * Builds one page of mobile activity-log entries (gifts, cancels, refunds and revokes) from
 * SystemLog documents for a date range, with an optional kind and an optional staff filter.
 * buildAsync turns the ticket's kind into action codes, filters with buildFilter, and pages
 * through the results with a (recordDate, _id) cursor. It then batch-loads the referenced orders,
 * combo tickets and ledgers through loadRefsAsync so that toEntry can enrich each row without
 * running its own queries. Only on the first page does it add the total, the staff list and the
 * per-kind and per-staff counts, which come from countByAsync aggregations.
 */
namespace BelvoVex.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrenor;
using BelvoVex.Models;
using MongoDB.Driver;
using norveRio;

public static class MobileLogsReport {
  /// <summary>
  /// Used for any kind that getActions does not list, and for the per-kind badge counts, which
  /// cover all six codes whatever kind is selected.
  /// </summary>
  static readonly int[] _allActions = {
    302, 304, 305, 606, 607, 702,
  };

  /// <summary>
  /// Each kind is paired with exactly one action code, so SaleCancel (606 plus 702) has no row and
  /// never appears in kindCounts.
  /// </summary>
  static readonly (MobileAppLogKind kind, int action)[] _kindActions = {
    (MobileAppLogKind.Gift, 607),
    (MobileAppLogKind.OrderCancel, 606),
    (MobileAppLogKind.ComboCancel, 702),
    (MobileAppLogKind.Refund, 305),
    (MobileAppLogKind.ChargeRevoke, 302),
    (MobileAppLogKind.BonusRevoke, 304),
  };

  public static async Task<MobileAppLogs> buildAsync(MobileSalesReport.Range range,
      MobileRelayTicket ticket, DateTime now) {
    int[] actions = getActions((MobileAppLogKind) ticket.logKind);
    FilterDefinition<SystemLog> baseFilter = buildFilter(range, actions, ticket.logStaffId);
    bool isFirstPage = string.IsNullOrEmpty(ticket.logBeforeId);
    var filter = baseFilter;
    if (!isFirstPage) {
      DateTime before = DateTimeOffset.FromUnixTimeMilliseconds(ticket.logBeforeMs).UtcDateTime;
      // Keyset condition that mirrors the sort: rows that are strictly older, or that share the
      // cursor's timestamp and have a smaller _id. Rows tied at the same millisecond are therefore
      // neither repeated nor skipped, provided logBeforeMs and logBeforeId both come from the
      // previous page's last entry.
      filter = wCollectionBase2<SystemLog>.F.And(baseFilter, wCollectionBase2<SystemLog>.F.Or(
        wCollectionBase2<SystemLog>.F.Lt(i => i.recordDate, before),
        wCollectionBase2<SystemLog>.F.And(wCollectionBase2<SystemLog>.F.Eq(i => i.recordDate, before),
          wCollectionBase2<SystemLog>.F.Lt(i => i._id, ticket.logBeforeId))
      ));
    }

    // Asks for one row more than the page size. If 51 rows come back, hasMore is true, the 51st
    // row is dropped and 50 are shown.
    List<SystemLog> rows = await wCollectionBase2<SystemLog>.getList(filter,
      wCollectionBase2<SystemLog>.S.Descending(i => i.recordDate).Descending(i => i._id), null, 0, 51);
    bool hasMore = rows.Count > 50;
    if (hasMore) rows.RemoveAt(rows.Count - 1);

    // Runs after trimming, so the dropped extra row costs no reference lookups.
    Refs refs = await loadRefsAsync(rows);
    var report = new MobileAppLogs {
      entries = rows.Select(i => toEntry(i, refs)).ToList(),
      hasMore = hasMore,
    };

    if (isFirstPage) {
      // Counts baseFilter without the cursor, so the total covers every page. Later pages leave
      // total unset.
      report.total = (int) await wCollectionBase2<SystemLog>.count(baseFilter);

      (List<NamedFilterItem> staffItems, Dictionary<string, string> names) =
        await StaffFilter.loadAsync("MobileRelay");
      // Staff items with a null value are dropped. A staff id missing from names gets a null name.
      report.staffs = staffItems
        .Where(i => i.value != null)
        .Select(i => new MobileAppLogStaff {
          staffId = i.value,
          name = names.GetValueOrDefault(i.value),
        }).ToList();

      // Grouping by "$action" turns each key into the code as a string, so the lookup uses
      // i.action.ToString(). Kinds with a zero count are omitted.
      Dictionary<string, int> byAction = await countByAsync(
        buildFilter(range, _allActions, ticket.logStaffId), $"${nameof(SystemLog.action)}");
      report.kindCounts = _kindActions.Select(i => new MobileAppLogKindCount {
        kind = (byte) i.kind,
        count = byAction.GetValueOrDefault(i.action.ToString()),
      }).Where(i => i.count > 0).ToList();

      // Keeps the selected kind but drops the staff filter, so each staff badge counts that
      // person's rows no matter which staff is currently selected.
      Dictionary<string, int> byStaff = await countByAsync(
        buildFilter(range, actions, null), $"${nameof(SystemLog._counterAccountId)}");
      report.staffCounts = byStaff.Select(i => new MobileAppLogStaffCount {
        staffId = i.Key.Length == 0 ? null : i.Key,  // _id=null → FilterBadge value null
        count = i.Value,
      }).ToList();
    }

    return MobileSalesReport.stamp(report, range, now);
  }

  /// <summary>
  /// Groups the matched logs by a field path such as "$action" and sums 1 per document. A null
  /// group id becomes the "" key, and the value is added to any existing entry for that key.
  /// </summary>
  static async Task<Dictionary<string, int>> countByAsync(
      FilterDefinition<SystemLog> filter, string field) {
    var group = new MongoDB.Bson.BsonDocument {
      ["_id"] = field,
      ["n"] = new MongoDB.Bson.BsonDocument("$sum", 1),
    };
    var pipeline = wCollectionBase2<SystemLog>.C.Aggregate()
      .Match(filter).Group(group);
    var docs = await pipeline.ToListAsync();
    var result = new Dictionary<string, int>();
    foreach (var doc in docs) {
      MongoDB.Bson.BsonValue id = doc["_id"];
      string key = id.IsBsonNull ? "" : id.ToString();
      result[key] = result.GetValueOrDefault(key) + doc["n"].ToInt32();
    }
    return result;
  }

  /// <summary>
  /// Lookup tables keyed by document _id. saleMethods maps a ledger _id to its method.
  /// </summary>
  sealed record Refs(
    Dictionary<string, ProductOrder> orders,
    Dictionary<string, ComboTicket> tickets,
    Dictionary<string, int> saleMethods  // ComboTicket._ledgerId → Ledger.method
  );

  /// <summary>
  /// Distinct, non-empty ref ids of one kind, so each referenced document is fetched only once.
  /// </summary>
  static List<string> refIds(List<SystemLog> rows, SystemLogRef kind) {
    return rows.Where(i => i.refKind == (int) kind && !string.IsNullOrEmpty(i._refId))
      .Select(i => i._refId!).Distinct().ToList();
  }

  /// <summary>
  /// Makes at most three queries and skips any whose id list is empty. The ledger query must follow
  /// the ticket query because its ids come from the loaded tickets.
  /// </summary>
  static async Task<Refs> loadRefsAsync(List<SystemLog> rows) {
    List<string> orderIds = refIds(rows, SystemLogRef.ProductOrder);
    List<string> ticketIds = refIds(rows, SystemLogRef.ComboTicket);
    List<ProductOrder> orders = orderIds.Count > 0
      ? await wCollectionBase2<ProductOrder>.getList(
          wCollectionBase2<ProductOrder>.F.In(i => i._id, orderIds), null, null, 0, 0)
      : new List<ProductOrder>();
    List<ComboTicket> tickets = ticketIds.Count > 0
      ? await wCollectionBase2<ComboTicket>.getList(
          wCollectionBase2<ComboTicket>.F.In(i => i._id, ticketIds), null, null, 0, 0)
      : new List<ComboTicket>();

    // 콤보 취소 결제수단 — ComboTicket._ledgerId → Ledger.method.
    List<string> ledgerIds = tickets.Where(i => !string.IsNullOrEmpty(i._ledgerId))
      .Select(i => i._ledgerId!).Distinct().ToList();
    List<Ledger> ledgers = ledgerIds.Count > 0
      ? await wCollectionBase2<Ledger>.getList(
          wCollectionBase2<Ledger>.F.In(i => i._id, ledgerIds), null, null, 0, 0)
      : new List<Ledger>();

    return new Refs(
      orders.Where(i => i._id != null).ToDictionary(i => i._id!),
      tickets.Where(i => i._id != null).ToDictionary(i => i._id!),
      ledgers.Where(i => i._id != null).ToDictionary(i => i._id!, i => i.method));
  }

  static MobileAppLogEntry toEntry(SystemLog log, Refs refs) {
    // recordDate is read as UTC whatever its stored Kind. amount is made positive, so -5000
    // becomes 5000. method starts from the log's codes and may be overwritten below.
    var entry = new MobileAppLogEntry {
      id = log._id,
      atMs = new DateTimeOffset(DateTime.SpecifyKind(log.recordDate, DateTimeKind.Utc))
        .ToUnixTimeMilliseconds(),
      action = log.action,
      target = log.target,
      staffId = log._counterAccountId,
      amount = Math.Abs(log.numbers?.GetValueOrDefault("amount") ?? 0),
      count = (int) (log.numbers?.GetValueOrDefault("count") ?? 0),
      method = (byte) (log.codes?.GetValueOrDefault("method") ?? 0),
      combo = log.texts?.GetValueOrDefault("combo"),
      notes = log.autoNotes?.Select(i => new MobileAppLogNote {
        code = i.code, arg = i.arg, arg2 = i.arg2,
      }).ToList(),
      note = log.note,
    };

    // Looked up only when refKind marks a product order. If the order is not in refs, the entry
    // keeps only the fields taken from the log.
    ProductOrder? order = log._refId != null && log.refKind == (int) SystemLogRef.ProductOrder
      ? refs.orders.GetValueOrDefault(log._refId) : null;
    if (order != null) {
      if (order.lines.Count > 0) {
        entry.lines = order.lines.Select(i => new MobileAppLogLine {
          name = i.isSide() ? $"+ {i.name}" : i.name,
          quantity = i.quantity,
        }).ToList();
      }
      if (order.seatNumber > 0) {
        entry.seat = Session.buildSeatLabel(order.seatNumber, order.seatName);
      }
      if (!string.IsNullOrEmpty(order.loginId)) entry.account = order.loginId;
      // 비회원 = 회원도 좌석도 없는 주문.
      entry.walkIn = order.seatNumber <= 0 && string.IsNullOrEmpty(order.loginId)
        && string.IsNullOrEmpty(order._accountId);
    }

    // 주문취소 결제수단·결제상태 — 원주문 상태.
    switch ((SystemLogAction) log.action) {
      case SystemLogAction.OrderCanceled:
        if (order != null) {
          // payState is 3 for a gift, 2 for a paid order and 1 otherwise. A gift keeps the method
          // taken from the log.
          entry.payState = order.isGift() ? (byte) 3 : order.isPaid() ? (byte) 2 : (byte) 1;
          if (!order.isGift()) entry.method = (byte) order.method;
        } else if (hasNote(log, AutoNote.OrderRefunded)) {
          entry.payState = 2;
        }
        break;
      case SystemLogAction.ComboCanceled:
        ComboTicket? ticket = log._refId != null && log.refKind == (int) SystemLogRef.ComboTicket
          ? refs.tickets.GetValueOrDefault(log._refId) : null;
        if (ticket != null) {
          // 결제(_ledgerId 있음) / 후결(없음) — 수단은 결제 원장의 method.
          bool paid = !string.IsNullOrEmpty(ticket._ledgerId);
          entry.payState = paid ? (byte) 2 : (byte) 1;
          if (paid && refs.saleMethods.TryGetValue(ticket._ledgerId!, out int method)) {
            entry.method = (byte) method;
          }
        } else if (hasNote(log, AutoNote.ComboUnpaidTicket)) {
          entry.payState = 1;
        }
        break;
    }
    return entry;
  }

  /// <summary>
  /// Returns false when autoNotes is null.
  /// </summary>
  static bool hasNote(SystemLog log, AutoNote code) =>
    log.autoNotes?.Any(i => i.code == (int) code) == true;

  /// <summary>
  /// SaleCancel spans both cancel codes. Any kind not listed here falls back to all six codes.
  /// </summary>
  static int[] getActions(MobileAppLogKind kind) => kind switch {
    MobileAppLogKind.Gift => new[] { 607 },
    MobileAppLogKind.SaleCancel => new[] { 606, 702 },
    MobileAppLogKind.OrderCancel => new[] { 606 },
    MobileAppLogKind.ComboCancel => new[] { 702 },
    MobileAppLogKind.Refund => new[] { 305 },
    MobileAppLogKind.ChargeRevoke => new[] { 302 },
    MobileAppLogKind.BonusRevoke => new[] { 304 },
    _ => _allActions,
  };

  static FilterDefinition<SystemLog> buildFilter(MobileSalesReport.Range range,
      int[] actions, string? staffId) {
    // The target index is action / 100. For example, 606 gives 6 and 302 gives 3, so all six codes
    // yield {3, 6, 7}.
    int[] targetIndexes = actions.Select(i => i / 100).Distinct().ToArray();
    var filters = new List<FilterDefinition<SystemLog>> {
      SystemLog.buildFilter(null, range.from, range.to, targetIndexes, actions, staffId),
    };

    // When 606 is requested, 606 logs with a null _counterAccountId are excluded. Other actions
    // are unaffected. Totals and counts use this filter too, so they exclude the same rows.
    if (actions.Contains(606)) {
      filters.Add(wCollectionBase2<SystemLog>.F.Not(wCollectionBase2<SystemLog>.F.And(
        wCollectionBase2<SystemLog>.F.Eq(i => i.action, 606),
        wCollectionBase2<SystemLog>.F.Eq(i => i._counterAccountId, (string?) null))));
    }

    return wCollectionBase2<SystemLog>.F.And(filters);
  }
}
