/*
 * Defines the stored shape of a product order and the queries, aggregates and display text built
 * on it. Static members compose filter definitions (open orders, per-account, keyword and
 * date-range searches) and pass them to the inherited query, count, update and aggregate helpers.
 * The date-range search picks, for each requested state, the timestamp that state records, so a
 * delivered order is found by when it was delivered, not when it was requested. Instance members
 * derive labels, counts and status flags from the stored fields; none of them write to the
 * database.
 */
using Lanrenor;
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Models
{
    /// <summary>
    /// Stored fields that this class does not declare are skipped on read, so deserialization does
    /// not fail on them.
    /// </summary>
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "ProductOrder")]
    public class ProductOrder : wCollectionBase2<ProductOrder>
    {
        public const int maxNoteLength = 200;
        /// <summary>
        /// Stored as an ObjectId but exposed as its hex string; the same holds for every id
        /// property marked this way.
        /// </summary>
        [BsonId]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _id { get; set; }
        [BsonRepresentation(BsonType.ObjectId)]
        public string _storeId { get; set; }
        [BsonRepresentation(BsonType.ObjectId)]
        public string _accountId { get; set; }
        [BsonRepresentation(BsonType.ObjectId)]
        public string _clientId { get; set; }
        public int seatNumber { get; set; }
        [BsonIgnoreIfNull]
        public string seatName { get; set; }
        [BsonIgnoreIfNull]
        public string loginId { get; set; }
        /// <summary>
        /// Starts as an empty list, so the instance helpers below can read lines without a null
        /// check on a newly built order.
        /// </summary>
        public List<ProductOrderLine> lines { get; set; } = new List<ProductOrderLine>();
        public long totalAmount { get; set; }
        public int method { get; set; }
        public int state { get; set; }
        public int kind { get; set; }
        [BsonIgnoreIfNull]
        public string note { get; set; }
        [BsonIgnoreIfNull]
        public List<AutoNoteItem> autoNotes { get; set; }
        public string getNoteText()
        {
            return AutoNotes.build(autoNotes, note);
        }
        [BsonIgnoreIfNull]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _comboTicketId { get; set; }
        public DateTime requestedAt { get; set; }
        [BsonIgnoreIfNull]
        public DateTime? claimedAt { get; set; }
        [BsonIgnoreIfNull]
        public DateTime? preparedAt { get; set; }
        [BsonIgnoreIfNull]
        public DateTime? deliveredAt { get; set; }
        [BsonIgnoreIfNull]
        public DateTime? paidAt { get; set; }
        [BsonIgnoreIfNull]
        public DateTime? canceledAt { get; set; }
        /// <summary>
        /// Unlike the other id properties, this one has no ObjectId representation, so it is stored
        /// as a plain string and filters on it compare strings.
        /// </summary>
        [BsonIgnoreIfNull]
        public string _counterAccountId { get; set; }
        [BsonIgnoreIfNull]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _ledgerId { get; set; }
        [BsonIgnoreIfNull]
        [BsonRepresentation(BsonType.ObjectId)]
        public string _refundLedgerId { get; set; }
        /// <summary>
        /// A zero count is omitted from the stored document, and a document without it reads back
        /// as zero, which isPrinted treats as never printed.
        /// </summary>
        [BsonIgnoreIfDefault]
        public int printCount { get; set; }
        [BsonIgnoreIfNull]
        public DateTime? printedAt { get; set; }
        public bool isPrinted()
        {
            return printCount > 0;
        }
        public string getPrintedText()
        {
            if (!isPrinted()) return "";
            return L.i.f("Order_PrintedCountFormat", printCount);
        }
        public string getPrintedTip()
        {
            if (!isPrinted()) return "";
            return L.i.f("Order_PrintedAtFormat", formatPrintedAt(printedAt));
        }
        /// <summary>
        /// The value is taken as UTC and shown in local time with invariant culture, so the digits
        /// do not depend on the UI culture; a null time gives "-".
        /// </summary>
        public static string formatPrintedAt(DateTime? utc)
        {
            return utc?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "-";
        }
        [BsonIgnoreIfDefault]
        public int canceledBy { get; set; }
        [BsonIgnoreIfDefault]
        public int cancelReason { get; set; }
        [BsonIgnoreIfNull]
        public string cancelNote { get; set; }
        [BsonIgnoreIfDefault]
        public int canceledFromState { get; set; }
        /// <summary>
        /// The rule for an open order lives here in one place, and getOpenList, countOpenByAccount
        /// and getRecent all reuse it.
        /// </summary>
        public static FilterDefinition<ProductOrder> openFilter
        {
            get
            {
                return F.Lt(i => i.state, (int)ProductOrderState.Delivered);
            }
        }
        public bool isOpen()
        {
            return ProductOrderStates.isOpen((ProductOrderState)(byte)state);
        }
        public ProductOrderState getState()
        {
            return (ProductOrderState)(byte)state;
        }
        public ProductOrderKind getKind()
        {
            return (ProductOrderKind)(byte)kind;
        }
        public bool isGift()
        {
            return ProductOrderKinds.isGift(getKind());
        }
        public static Task<List<ProductOrder>> getOpenList()
        {
            return getList(openFilter, S.Ascending(i => i.requestedAt));
        }
        /// <summary>
        /// An empty account id returns zero without a query; orders whose kind is in counterKinds
        /// are not counted even when open.
        /// </summary>
        public static Task<long> countOpenByAccount(string _accountId)
        {
            if (string.IsNullOrEmpty(_accountId)) return Task.FromResult(0L);
            return count(
                F.Eq(i => i._accountId, _accountId) & openFilter
                & F.Nin(i => i.kind, ProductOrderKinds.counterKinds)
            );
        }
        /// <summary>
        /// Returns an empty list for an empty ledger id without touching the database; otherwise
        /// the orders are read again after the update, so the returned objects carry the new
        /// method.
        /// </summary>
        public static async Task<List<ProductOrder>> setMethodByLedgerIdAsync(string _ledgerId, PayMethod method)
        {
            if (string.IsNullOrEmpty(_ledgerId)) return new List<ProductOrder>();
            FilterDefinition<ProductOrder> filter = F.Eq(i => i._ledgerId, _ledgerId);
            await updateMany(filter, false, U.Set(i => i.method, (int)method));
            return await getList(filter);
        }
        public static Task<ProductOrder> getByComboTicketId(string _comboTicketId)
        {
            if (string.IsNullOrEmpty(_comboTicketId)) return Task.FromResult<ProductOrder>(null);
            return get(F.Eq(i => i._comboTicketId, _comboTicketId));
        }
        /// <summary>
        /// Returns every open order of the account plus any order requested at or after anchorUtc,
        /// newest first, up to limit entries (ten by default).
        /// </summary>
        public static Task<List<ProductOrder>> getRecent(string _accountId, DateTime anchorUtc, int limit = 10)
        {
            if (string.IsNullOrEmpty(_accountId)) return Task.FromResult(new List<ProductOrder>());
            return getList(
                F.Eq(i => i._accountId, _accountId)
                & (openFilter | F.Gte(i => i.requestedAt, anchorUtc)),
                S.Descending(i => i.requestedAt), null, 0, limit
            );
        }
        /// <summary>
        /// Each non-empty argument adds one condition and all of them are joined with F.And; with
        /// no arguments at all the result is F.Empty. The date range is inclusive of whole days:
        /// from and to both set to day D give local midnight of D up to, but not including, local
        /// midnight of D+1, both converted to UTC.
        /// </summary>
        public static FilterDefinition<ProductOrder> buildFilter(
            string _clientId, string keyword, DateTime? fromDate, DateTime? toDate,
            IEnumerable<int> states, IEnumerable<int> kinds = null, string _counterAccountId = null)
        {
            List<FilterDefinition<ProductOrder>> conds = new List<FilterDefinition<ProductOrder>>();
            // Materialised once because the list is read several times below and the caller may
            // pass a lazy sequence.
            List<int> stateList = states == null ? null : states.ToList();
            if (!string.IsNullOrEmpty(_clientId)) conds.Add(F.Eq(i => i._clientId, _clientId));
            if (!string.IsNullOrEmpty(keyword))
            {
                // The keyword is escaped, so characters such as "." or "(" match literally; the
                // "i" option makes the match case-insensitive.
                BsonRegularExpression regex = new BsonRegularExpression(System.Text.RegularExpressions.Regex.Escape(keyword), "i");
                FilterDefinition<ProductOrder> inName = F.ElemMatch(i => i.lines, Builders<ProductOrderLine>.Filter.Regex(j => j.name, regex));
                FilterDefinition<ProductOrder> inSeat = F.Regex(i => i.seatName, regex);
                FilterDefinition<ProductOrder> inId = F.Regex(i => i.loginId, regex);
                int seatNumber;
                // A keyword such as "12" also matches seat number 12 exactly, besides matching
                // "12" anywhere in line names, seat name or login id; "0" or text only uses the
                // pattern matches.
                if (int.TryParse(keyword, out seatNumber) && seatNumber > 0)
                    conds.Add(inName | inSeat | inId | F.Eq(i => i.seatNumber, seatNumber));
                else
                    conds.Add(inName | inSeat | inId);
            }
            if (fromDate.HasValue || toDate.HasValue)
            {
                DateTime? fromUtc = fromDate.HasValue ? fromDate.Value.Date.ToUniversalTime() : (DateTime?)null;
                DateTime? toUtc = toDate.HasValue ? toDate.Value.Date.AddDays(1).ToUniversalTime() : (DateTime?)null;
                // With no state list the range applies to requestedAt. With one state it applies
                // to that state's own timestamp. With several, each state is paired with its own
                // timestamp, so an order only matches if its timestamp for its actual state falls
                // in range.
                if (stateList == null)
                    conds.Add(inPeriod(null, fromUtc, toUtc));
                else if (stateList.Count == 1)
                    conds.Add(inPeriod(stateList[0], fromUtc, toUtc));
                else if (stateList.Count > 1)
                    conds.Add(F.Or(stateList.Select(s => F.Eq(i => i.state, s) & inPeriod(s, fromUtc, toUtc))));
            }
            // This membership condition is added even when the date block already paired states,
            // so the state set limits the results in both cases.
            if (stateList != null) conds.Add(F.In(i => i.state, stateList));
            if (kinds != null) conds.Add(F.In(i => i.kind, kinds));
            if (!string.IsNullOrEmpty(_counterAccountId)) conds.Add(F.Eq(i => i._counterAccountId, _counterAccountId));
            return conds.Count > 0 ? F.And(conds) : F.Empty;
        }
        /// <summary>
        /// States with no timestamp of their own, and a null state, fall back to requestedAt; the
        /// upper bound is exclusive so the next day's midnight is not included.
        /// </summary>
        static FilterDefinition<ProductOrder> inPeriod(int? state, DateTime? fromUtc, DateTime? toUtc)
        {
            List<FilterDefinition<ProductOrder>> conds = new List<FilterDefinition<ProductOrder>>();
            System.Linq.Expressions.Expression<Func<ProductOrder, DateTime?>> field = state == null ? null : getStateAtField(state.Value);
            if (field == null)
            {
                if (fromUtc.HasValue) conds.Add(F.Gte(i => i.requestedAt, fromUtc.Value));
                if (toUtc.HasValue) conds.Add(F.Lt(i => i.requestedAt, toUtc.Value));
            }
            else
            {
                if (fromUtc.HasValue) conds.Add(F.Gte(field, fromUtc));
                if (toUtc.HasValue) conds.Add(F.Lt(field, toUtc));
            }
            return F.And(conds);
        }
        /// <summary>
        /// Only Preparing, Delivered and Canceled have a dedicated timestamp here; any other state
        /// returns null, which inPeriod reads as use requestedAt.
        /// </summary>
        static System.Linq.Expressions.Expression<Func<ProductOrder, DateTime?>> getStateAtField(int state)
        {
            switch ((ProductOrderState)(byte)state)
            {
                case ProductOrderState.Preparing:
                    return i => i.preparedAt;
                case ProductOrderState.Delivered:
                    return i => i.deliveredAt;
                case ProductOrderState.Canceled:
                    return i => i.canceledAt;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Builds the aggregation expression {$eq: ["$kind", kind]}, which tests a document's kind
        /// against the given value.
        /// </summary>
        internal static BsonDocument bkf(ProductOrderKind kind)
        {
            return new BsonDocument("$eq", new BsonArray { "$kind", (int)kind });
        }
        /// <summary>
        /// Builds {$sum: {$cond: [condition, whenTrue, whenFalse]}}, a group accumulator that adds
        /// whenTrue for documents meeting the condition and whenFalse for the others.
        /// </summary>
        internal static BsonDocument bkg(BsonDocument condition, BsonValue whenTrue, BsonValue whenFalse)
        {
            return new BsonDocument("$sum", new BsonDocument("$cond", new BsonArray { condition, whenTrue, whenFalse }));
        }
        /// <summary>
        /// Totals every matched order in a single group. lineCount adds at least one per order, so
        /// an order with no lines or a missing lines field still counts as one. amount adds
        /// totalAmount only for orders that are neither CounterGift nor ComboGift, while the two
        /// gift kinds get their own counts and amounts.
        /// </summary>
        public static async Task<ProductOrderSummary> getSummary(FilterDefinition<ProductOrder> filter)
        {
            BsonDocument giftKind = bkf(ProductOrderKind.CounterGift);
            BsonDocument comboKind = bkf(ProductOrderKind.ComboGift);
            BsonDocument gift = new BsonDocument("$or", new BsonArray { giftKind, comboKind });
            BsonDocument group = new BsonDocument
            {
                { "_id", BsonNull.Value },
                { "count", new BsonDocument("$sum", 1) },
                { "lineCount", new BsonDocument("$sum", new BsonDocument("$max", new BsonArray
                {
                    1,
                    new BsonDocument("$size", new BsonDocument("$ifNull", new BsonArray { "$lines", new BsonArray() }))
                })) },
                { "giftCount", bkg(giftKind, 1, 0) },
                { "comboGiftCount", bkg(comboKind, 1, 0) },
                { "amount", bkg(gift, 0, "$totalAmount") },
                { "giftAmount", bkg(giftKind, "$totalAmount", 0) },
                { "comboGiftAmount", bkg(comboKind, "$totalAmount", 0) }
            };
            List<BsonDocument> docs = await C.Aggregate().Match(filter ?? F.Empty).Group(group).ToListAsync();
            // No matched orders means the group stage outputs nothing, so a default summary is
            // returned instead of indexing an empty list.
            if (docs.Count == 0) return new ProductOrderSummary();
            return new ProductOrderSummary
            {
                count = (int)docs[0]["count"].ToInt32(),
                lineCount = docs[0]["lineCount"].ToInt64(),
                giftCount = (int)docs[0]["giftCount"].ToInt32(),
                comboGiftCount = (int)docs[0]["comboGiftCount"].ToInt32(),
                amount = docs[0]["amount"].ToInt64(),
                giftAmount = docs[0]["giftAmount"].ToInt64(),
                comboGiftAmount = docs[0]["comboGiftAmount"].ToInt64()
            };
        }
        /// <summary>
        /// Unwinding gives one document per order line, which are then grouped by product id.
        /// Sorting is by quantity and then amount, both descending, and a limit of zero or less
        /// returns every product.
        /// </summary>
        public static async Task<List<ProductSaleRank>> getSaleRanking(FilterDefinition<ProductOrder> filter, int limit)
        {
            // name takes the last line seen for the product, and amount is the sum of unitPrice
            // times quantity per line, e.g. lines of 2 × 500 and 1 × 450 give 1450.
            BsonDocument group = new BsonDocument
            {
                { "_id", "$lines._productId" },
                { "name", new BsonDocument("$last", "$lines.name") },
                { "quantity", new BsonDocument("$sum", "$lines.quantity") },
                { "amount", new BsonDocument("$sum", new BsonDocument("$multiply", new BsonArray { "$lines.unitPrice", "$lines.quantity" })) },
                { "minUnitPrice", new BsonDocument("$min", "$lines.unitPrice") },
                { "maxUnitPrice", new BsonDocument("$max", "$lines.unitPrice") }
            };
            BsonDocument sort = new BsonDocument { { "quantity", -1 }, { "amount", -1 } };
            IAggregateFluent<BsonDocument> aggregation = C.Aggregate()
                .Match(filter ?? F.Empty)
                .Unwind(i => i.lines)
                .Group(group)
                .Sort(sort);
            if (limit > 0) aggregation = aggregation.Limit(limit);
            List<BsonDocument> docs = await aggregation.ToListAsync();
            List<ProductSaleRank> output = new List<ProductSaleRank>(docs.Count);
            foreach (BsonDocument doc in docs)
            {
                // Lines without an ObjectId product id all fall into one group whose _productId is
                // returned as null.
                BsonValue id = doc["_id"];
                output.Add(new ProductSaleRank
                {
                    _productId = id.IsObjectId ? id.AsObjectId.ToString() : null,
                    name = doc.GetValue("name", "").AsString,
                    quantity = doc["quantity"].ToInt64(),
                    amount = doc["amount"].ToInt64(),
                    minUnitPrice = doc.GetValue("minUnitPrice", 0).IsNumeric ? doc["minUnitPrice"].ToInt64() : 0L,
                    maxUnitPrice = doc.GetValue("maxUnitPrice", 0).IsNumeric ? doc["maxUnitPrice"].ToInt64() : 0L
                });
            }
            return output;
        }
        public string getSeatLabel()
        {
            return getSeatLabelOrNull() ?? L.i["Order_SeatCounter"];
        }
        /// <summary>
        /// Returns null only when the order has no client id and no positive seat number;
        /// getSeatLabel then shows the counter label instead.
        /// </summary>
        public string getSeatLabelOrNull()
        {
            return string.IsNullOrEmpty(_clientId) && seatNumber <= 0 ? null : Session.buildSeatLabel(seatNumber, seatName);
        }
        public bool isWalkIn()
        {
            return string.IsNullOrEmpty(_accountId);
        }
        public string getMemberLabel()
        {
            if (!isWalkIn())
            {
                if (!string.IsNullOrEmpty(loginId))
                {
                    return loginId;
                }
                else
                {
                    return L.i["Common_Member"];
                }
            }
            else
            {
                return L.i["Order_WalkIn"];
            }
        }
        /// <summary>
        /// Shows the last six characters of the id in upper case, so an id ending "a1b2c3" shows as
        /// "A1B2C3"; shorter ids are shown whole and a null id gives an empty string.
        /// </summary>
        public string getOrderNo()
        {
            string data = _id ?? "";
            return data.Length < 6 ? data.ToUpperInvariant() : data.Substring(data.Length - 6).ToUpperInvariant();
        }
        /// <summary>
        /// Example: with three main lines the text is built from the first line's name and the
        /// number 2; with one main line only the name is returned.
        /// </summary>
        public string getSummaryText()
        {
            if (lines.Count == 0) return "";
            string first = lines[0].name;
            int rest = getMainLineCount() - 1;
            return rest > 0 ? L.i.f("Order_SummaryMoreFormat", first, rest) : first;
        }
        public int getMainLineCount()
        {
            return ProductOrderLines.countMain(lines);
        }
        /// <summary>
        /// Lists the names of the main (non-side) lines after the first, joined by commas; empty
        /// when there is at most one.
        /// </summary>
        public string getRestNamesText()
        {
            List<ProductOrderLine> main = lines.Where(i => !i.isSide()).ToList();
            return main.Count > 1 ? string.Join(", ", main.Skip(1).Select(i => i.name)) : "";
        }
        public string getLinesText()
        {
            return ProductOrderLines.format(lines);
        }
        /// <summary>
        /// Side lines are skipped, so only main lines add to the total.
        /// </summary>
        public long getTotalQuantity()
        {
            long total = 0;
            foreach (ProductOrderLine line in lines)
            {
                if (line.isSide()) continue;
                total += line.quantity;
            }
            return total;
        }
        /// <summary>
        /// True for delivered orders and for orders canceled after delivery, which are the two
        /// cases where hasStockApplied reports stock as applied.
        /// </summary>
        public bool hasStockApplied()
        {
            return getState() == ProductOrderState.Delivered ||
                (getState() == ProductOrderState.Canceled && canceledFromState == (int)ProductOrderState.Delivered);
        }
        public bool isPaid()
        {
            return !string.IsNullOrEmpty(_ledgerId);
        }
        public bool isUnpaidSale()
        {
            return !isGift() && !isPaid();
        }
        /// <summary>
        /// Falls back to preparedAt when paidAt was never set.
        /// </summary>
        public DateTime? getPaidAt()
        {
            return paidAt ?? preparedAt;
        }
        /// <summary>
        /// Returns the timestamp of the current state, or requestedAt when that state has no
        /// timestamp or it is still unset.
        /// </summary>
        public DateTime getStateAt()
        {
            switch (getState())
            {
                case ProductOrderState.Preparing:
                    return preparedAt ?? requestedAt;
                case ProductOrderState.Delivered:
                    return deliveredAt ?? requestedAt;
                case ProductOrderState.Canceled:
                    return canceledAt ?? requestedAt;
                default:
                    return requestedAt;
            }
        }
        public static string getStateName(int state)
        {
            return ProductOrderStates.getName((ProductOrderState)(byte)state);
        }
        /// <summary>
        /// Whole minutes are truncated. Examples: under one minute, or a negative gap, shows just
        /// now; 45 minutes shows minutes; 150 minutes gives 2 hours; 1500 minutes gives 25 hours
        /// and so 1 day.
        /// </summary>
        public static string formatElapsed(DateTime utc, DateTime nowUtc)
        {
            long elapsedMinutes = (long)(nowUtc - utc).TotalMinutes;
            if (elapsedMinutes < 1)
            {
                return L.i["Order_ElapsedJustNow"];
            }
            else if (elapsedMinutes < 60)
            {
                return L.i.f("Order_ElapsedMinutesFormat", elapsedMinutes);
            }
            else
            {
                long hours = elapsedMinutes / 60;
                if (hours < 24)
                {
                    return L.i.f("Order_ElapsedHoursFormat", hours);
                }
                else
                {
                    return L.i.f("Order_ElapsedDaysFormat", hours / 24);
                }
            }
        }
    }
}
