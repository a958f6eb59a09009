/*
 * Maps one balance or sales change record to a MongoDB collection and supplies the queries that
 * read those records back. A filter from buildFilter is usually passed to the summary methods,
 * which run aggregation pipelines and turn the grouped documents into typed rows by type, method,
 * local day, staff or product. Day keys come from buildLocalDay, which shifts recordDate by the
 * current local UTC offset, and parseLocalDay reads them back. The refund and reversal helpers
 * take many original ids at once and answer with one grouped or distinct query keyed on _refId.
 * The static type arrays at the end supply the type sets these queries filter on.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using norveRio;

namespace BelvoVex.Models
{
    /// <summary>
    /// Extra elements are ignored, so stored documents that carry fields not declared here still
    /// deserialize.
    /// </summary>
    [BsonIgnoreExtraElements]
    [wCollectionBase2(collectionName = "Ledger")]
    public class Ledger : wCollectionBase2<Ledger>
    {

        public const int maxNoteLength = 200;   // 비고 입력 최대 길이

        [BsonId]
        [BsonRepresentation(BsonType.String)]
        public string _id { get; set; }           // 원장 고유 ID (Guid)

        [BsonRepresentation(BsonType.String)]
        public string _storeId { get; set; }      // 지점 ID

        [BsonIgnoreIfDefault]
        [BsonRepresentation(BsonType.String)]
        public string _accountId { get; set; }    // 계정 ID

        public int type { get; set; }             // LedgerType
        [BsonIgnoreIfDefault]
        public int method { get; set; }           // 결제 수단 (Lanrenor.PayMethods.xxx)                                          

        /// <summary>
        /// Zero deltas and amounts are left out of the stored document. The aggregations below use
        /// $sum, which skips missing fields, so group totals come out the same as if the zeros were
        /// stored.
        /// </summary>
        [BsonIgnoreIfDefault]
        public long mainDelta { get; set; } = 0;              // 정액 변동        

        [BsonIgnoreIfDefault]
        public long bonusDelta { get; set; } = 0;             // 보너스 변동        

        [BsonIgnoreIfDefault]
        public long mainAfter { get; set; } = 0;              // 변동 후 잔액        

        [BsonIgnoreIfDefault]
        public long bonusAfter { get; set; } = 0;             // 변동 후 보너스        

        [BsonIgnoreIfDefault]
        public long amount { get; set; } = 0;                 // 판매 금액 (0이면 getAmount()에서 mainDelta+bonusDelta로 대체)                        

        [BsonIgnoreIfDefault]
        public string _counterAccountId { get; set; }         // 담당 직원          

        [BsonIgnoreIfDefault]
        public string note { get; set; }                      // 비고          

        [BsonIgnoreIfNull]
        public List<AutoNoteItem> autoNotes { get; set; }     // 자동 비고

        /// <summary>
        /// Links a follow-up record to the record it refers back to. getRefundedMap,
        /// getReversedIds, isReversed and the product sale join all match on this field.
        /// </summary>
        [BsonIgnoreIfDefault]
        [BsonRepresentation(BsonType.String)]
        public string _refId { get; set; }                    // 원거래 ID

        [BsonIgnoreIfDefault]
        [BsonRepresentation(BsonType.String)]
        public string _peerAccountId { get; set; }            // 이체 상대 계정 ID          

        [BsonIgnoreIfDefault]
        [BsonRepresentation(BsonType.String)]
        public string _sessionId { get; set; }                // 원본 세션 ID

        [BsonIgnoreIfDefault]
        public int methodOrigin { get; set; }                 // 원래 수단

        [BsonIgnoreIfNull]
        public DateTime? methodChangedAt { get; set; }        // 수단 변경 시점 — null이면 미변경

        [BsonIgnoreIfNull]
        public string _methodChangedBy { get; set; }          // 변경자 계정 ID
                
        public bool isMethodChanged() => methodChangedAt != null;  // 수단 변경 여부

        /// <summary>
        /// buildFilter compares this field against UTC instants. The daily summaries shift it by
        /// the local offset before taking the calendar day.
        /// </summary>
        public DateTime recordDate { get; set; }          // 거래 시간

        public string sig { get; set; } = "";           // 내부 파라미터

        public Ledger() { }

        /// <summary>원장 조회 공통 필터 (계정, 기간, 타입, 담당자)</summary>
        public static FilterDefinition<Ledger> buildFilter(
            IEnumerable<string> _accountIds,
            DateTime? fromDate, DateTime? toDate,
            IEnumerable<int> types, string _counterAccountId = null)
        {
            // Each supplied criterion adds one condition, and the conditions are ANDed together at
            // the end.
            List<FilterDefinition<Ledger>> fs = [];

            // A null list skips the account condition. An empty but non-null list still adds an
            // $in with no values, and that matches no record.
            if (_accountIds != null)
                fs.Add(F.In(i => i._accountId, _accountIds));

            // The time of day is dropped. Local midnight of fromDate is converted to UTC and used
            // as an inclusive lower bound.
            if (fromDate != null)
                fs.Add(F.Gte(i => i.recordDate, fromDate.Value.Date.ToUniversalTime()));

            // The upper bound is exclusive at the next local midnight, so the whole toDate day is
            // included. For example, toDate at 15:30 on day D becomes recordDate < D+1 00:00 local
            // time, converted to UTC.
            if (toDate != null)
                fs.Add(F.Lt(i => i.recordDate, toDate.Value.Date.AddDays(1).ToUniversalTime()));

            if (types != null)
                fs.Add(F.In(i => i.type, types));

            // An empty string is treated like null and adds no staff condition.
            if (!string.IsNullOrEmpty(_counterAccountId))
                fs.Add(F.Eq(i => i._counterAccountId, _counterAccountId));

            // With no criteria the result is the empty filter, which matches every record.
            return fs.Count == 0 ? F.Empty : F.And(fs);
        }

        /// <summary>filter 기준 (type, method) 그룹 합계</summary>
        public static async Task<List<LedgerSummary>> getSummary(FilterDefinition<Ledger> filter)
        {
            // Records are grouped on the (type, method) pair. Because method is stored only when
            // it is nonzero, method-0 records group under a key that has no method field.
            BsonDocument group_stage = new()
            {
                { "_id", new BsonDocument { { "type", "$type" }, { "method", "$method" } } },
                { "count", new BsonDocument("$sum", 1) },
                { "mainDelta", new BsonDocument("$sum", "$mainDelta") },
                { "bonusDelta", new BsonDocument("$sum", "$bonusDelta") },
                { "amount", new BsonDocument("$sum", "$amount") }
            };

            // A null filter is replaced by the empty filter, so the summary then covers the whole
            // collection.
            List<BsonDocument> docs = await C.Aggregate()
                .Match(filter ?? F.Empty)
                .Group(group_stage)
                .ToListAsync();

            List<LedgerSummary> ls = new(docs.Count);

            foreach (BsonDocument doc in docs)
            {
                BsonDocument key = doc["_id"].AsBsonDocument;
                // A method missing from the group key is read back as 0, which is the value that
                // was left unstored.
                BsonValue methodValue = key.GetValue("method", BsonNull.Value);

                ls.Add(new LedgerSummary()
                {
                    type = key["type"].ToInt32(),
                    method = methodValue.IsBsonNull ? 0 : methodValue.ToInt32(),
                    count = doc["count"].ToInt32(),
                    mainDelta = doc["mainDelta"].ToInt64(),
                    bonusDelta = doc["bonusDelta"].ToInt64(),
                    amount = doc["amount"].ToInt64()
                });
            }

            return ls;
        }

        /// <summary>(type,method) 행을 type 단위로 다시 접기</summary>
        public static List<LedgerSummary> foldByType(IEnumerable<LedgerSummary> rows)
        {
            // The method split is dropped and every numeric total is summed per type. For example,
            // rows (type T, method 1, count 2, mainDelta 10000) and (T, method 2, count 1,
            // mainDelta 5000) fold into (T, method 0, count 3, mainDelta 15000).
            return rows.GroupBy(i => i.type)
                .Select(g => new LedgerSummary()
                {
                    type = g.Key,
                    method = 0,
                    count = g.Sum(i => i.count),
                    mainDelta = g.Sum(i => i.mainDelta),
                    bonusDelta = g.Sum(i => i.bonusDelta),
                    amount = g.Sum(i => i.amount)
                })
                .ToList();
        }

        /// <summary>filter 기준 (날짜,타입,수단) 일별 합계 — byStaff=true 면 (담당자,수단,타입) 일별</summary>
        public static async Task<List<LedgerDatedSummary>> getSummaryByDay(
            FilterDefinition<Ledger> filter, bool byStaff = false)
        {
            // The day part of the key is a "yyyy-MM-dd" string of the local day from
            // buildLocalDay. parseLocalDay converts it back below.
            BsonDocument _id = new()
            {
                { "d", buildLocalDay() },
                { "type", "$type" },
                { "method", "$method" }
            };

            // Adding staff to the key splits each day/type/method group further by the responsible
            // account.
            if (byStaff)
                _id.Add("staff", "$_counterAccountId");

            BsonDocument group_stage = new()
            {
                { "_id", _id },
                { "count", new BsonDocument("$sum", 1) },
                { "mainDelta", new BsonDocument("$sum", "$mainDelta") },
                { "bonusDelta", new BsonDocument("$sum", "$bonusDelta") },
                { "amount", new BsonDocument("$sum", "$amount") }
            };

            // 담당자별일 때 첫 기록 시각
            if (byStaff)
                group_stage.Add("firstAt", new BsonDocument("$min", "$recordDate"));

            List<BsonDocument> docs = await C.Aggregate()
                .Match(filter ?? F.Empty)
                .Group(group_stage)
                .ToListAsync();

            List<LedgerDatedSummary> ls = new(docs.Count);

            foreach (BsonDocument doc in docs)
            {
                BsonDocument key = doc["_id"].AsBsonDocument;
                BsonValue staffValue = key.GetValue("staff", BsonNull.Value);
                // firstAt exists only when byStaff added the $min accumulator. Otherwise the row
                // gets default(DateTime).
                BsonValue firstAt = doc.GetValue("firstAt", BsonNull.Value);

                ls.Add(new LedgerDatedSummary()
                {
                    date = parseLocalDay(key["d"]),
                    type = key["type"].ToInt32(),
                    method = key.GetValue("method", BsonNull.Value) is { IsBsonNull: false } v ? v.ToInt32() : 0,
                    count = doc["count"].ToInt32(),
                    mainDelta = doc["mainDelta"].ToInt64(),
                    bonusDelta = doc["bonusDelta"].ToInt64(),
                    amount = doc["amount"].ToInt64(),
                    _counterAccountId = staffValue.IsBsonNull ? null : staffValue.AsString,
                    firstAt = firstAt.IsBsonNull ? default : firstAt.ToUniversalTime()
                });
            }

            return ls;
        }

        /// <summary>원장을 ProductOrder 라인과 조인 → (일자, 담당자, 수단, 상품, 사이드 여부) 단위 집계
        /// 원장 금액이 음수이면 라인 금액도 음수로 반영, ledgerAmount는 원장당 첫 라인에서만 합산</summary>
        public static async Task<List<ProductRevenueLine>> getProductSaleLinesByDay(FilterDefinition<Ledger> filter)
        {
            // saleId uses _refId when it is present and the record's own _id otherwise. This way a
            // cancel record joins the same order as the sale it refers to. The local day is
            // computed here because later stages drop recordDate's raw form from the grouping.
            BsonDocument add = new()
            {
                { "$addFields", new BsonDocument
                    {
                        { "saleId", new BsonDocument("$toObjectId", new BsonDocument("$ifNull", new BsonArray { "$_refId", "$_id" })) }, // 주문의 _ledgerId 는 ObjectId
                        { "d", buildLocalDay() }
                    }
                }
            };

            // Joins ProductOrder documents whose _ledgerId equals saleId, using that class's
            // collection name. Every match is collected in the array "o".
            BsonDocument lookup = new()
            {
                { "$lookup", new BsonDocument
                    {
                        { "from", wCollectionBase2<ProductOrder>.C.CollectionNamespace.CollectionName },
                        { "localField", "saleId" },
                        { "foreignField", "_ledgerId" },
                        { "as", "o" }
                    }
                }
            };

            // Only the lines of the first joined order are kept. When no order matched,
            // $arrayElemAt yields nothing and lines becomes an empty array.
            BsonDocument project = new()
            {
                { "$project", new BsonDocument
                    {
                        { "d", 1 },
                        { "staff", "$_counterAccountId" },
                        { "method", 1 },
                        { "amount", 1 },
                        { "recordDate", 1 },
                        {
                            "lines", new BsonDocument("$ifNull", new BsonArray
                            {
                                new BsonDocument("$arrayElemAt", new BsonArray { "$o.lines", 0 }),
                                new BsonArray()
                            })
                        }
                    }
                }
            };

            // With preserveNullAndEmptyArrays, a record with no lines still yields one document,
            // with lines and idx null. That document then groups under a null product and still
            // carries its amount. includeArrayIndex numbers each line from 0.
            BsonDocument unwind = new()
            {
                { "$unwind", new BsonDocument
                    {
                        { "path", "$lines" },
                        { "preserveNullAndEmptyArrays", true },
                        { "includeArrayIndex", "idx" }
                    }
                }
            };

            // There is one output row per local day, staff, method, product and side flag.
            BsonDocument group_stage = new()
            {
                { "$group", new BsonDocument
                    {
                        { "_id", new BsonDocument
                            {
                                { "d", "$d" },
                                { "staff", "$staff" },
                                { "method", "$method" },
                                { "product", "$lines._productId" },
                                {
                                    "side", new BsonDocument("$gte", new BsonArray
                                    {
                                        new BsonDocument("$ifNull", new BsonArray { "$lines.sideOf", -1 }),
                                        0
                                    })
                                }
                            }
                        },
                        {
                            "lineAmount", new BsonDocument("$sum", new BsonDocument("$multiply", new BsonArray
                            {
                                new BsonDocument("$cond", new BsonArray
                                {
                                    new BsonDocument("$lt", new BsonArray { "$amount", 0 }),
                                    -1,
                                    1
                                }),
                                "$lines.unitPrice",
                                "$lines.quantity"
                            }))
                        },
                        {
                            "ledgerAmount", new BsonDocument("$sum", new BsonDocument("$cond",
                                new BsonArray { new BsonDocument("$gt", new BsonArray { "$idx", 0 }), 0, "$amount" }
                            ))
                        },
                        { "firstAt", new BsonDocument("$min", "$recordDate") }                        
                    }
                }
            };

            List<BsonDocument> docs = await C.Aggregate()
                .Match(filter)
                .AppendStage<BsonDocument>(add)
                .AppendStage<BsonDocument>(lookup)
                .AppendStage<BsonDocument>(project)
                .AppendStage<BsonDocument>(unwind)
                .AppendStage<BsonDocument>(group_stage)
                .ToListAsync();

            List<ProductRevenueLine> ls = new(docs.Count);

            foreach (BsonDocument doc in docs)
            {
                BsonDocument key = doc["_id"].AsBsonDocument;
                BsonValue method = key.GetValue("method", BsonNull.Value);
                BsonValue staff = key.GetValue("staff", BsonNull.Value);
                BsonValue product = key.GetValue("product", BsonNull.Value);

                ls.Add(new ProductRevenueLine()
                {
                    date = parseLocalDay(key["d"]),
                    _counterAccountId = staff.IsBsonNull ? null : staff.AsString,
                    method = method.IsBsonNull ? 0 : method.ToInt32(),
                    _productId = product.IsBsonNull ? null : product.ToString(),
                    isSide = key.GetValue("side", BsonBoolean.False).ToBoolean(),
                    lineAmount = doc["lineAmount"].ToInt64(),
                    ledgerAmount = doc["ledgerAmount"].ToInt64(),
                    firstAt = doc["firstAt"].ToUniversalTime()
                });
            }

            return ls;
        }

        /// <summary>일자는 로컬 날짜로 계산 — 현재 시점의 로컬 UTC 오프셋을 더해 문자열화
        /// (과거/미래 건의 서머타임 경계 오차는 무시)</summary>
        internal static      
        BsonDocument buildLocalDay(string fieldPath = "$recordDate")
        {
            // $dateToString formats in UTC. Adding the offset in milliseconds to the date first
            // makes the string show the local calendar day. At UTC+9, a record at 20:00 UTC
            // becomes the next day's date.
            return new BsonDocument("$dateToString", new BsonDocument
                    {
                        { "format", "%Y-%m-%d" },
                        {
                            "date", new BsonDocument("$add", new BsonArray
                            {
                                fieldPath,
                                localOffsetMs()
                            })
                        }
                    }
                );
        }

        internal static long localOffsetMs()
        {
            // The offset is taken at the moment of the call, not at each record's own time. At
            // UTC+9 it is 32,400,000.
            return (long)System.TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalMilliseconds;
        }

        // 일자 파싱 — 로컬 날짜 문자열을 그대로 날짜로 해석
        internal static DateTime parseLocalDay(BsonValue value)
        {
            // The result is midnight of the parsed day with an unspecified DateTimeKind. The key
            // is expected to be exactly in the "yyyy-MM-dd" form that buildLocalDay produces.
            return DateTime.ParseExact(value.AsString, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>최초 기록 일자 (로컬 날짜, 없으면 null)</summary>
        public static async Task<DateTime?> getFirstRecordDate()
        {
            // Records are sorted by ascending recordDate, so the first element returned is the
            // earliest.
            List<Ledger> ls = await getList(F.Empty, S.Ascending(i => i.recordDate), null, 0, 1);

            // The stored instant is converted to local time before its date is taken, which
            // matches the local day boundaries used elsewhere in this class.
            return ls.Count == 0 ? null : ((DateTime)ls[0].recordDate).ToLocalTime().Date;
        }

        /// <summary>정액 변동 금액별 건수 랭킹 (건수, 금액 내림차순)</summary>
        public static async Task<List<ChargeAmountRank>> getChargeRanking(FilterDefinition<Ledger> filter, int limit)
        {
            // Records are grouped by their exact mainDelta value, so total equals that value times
            // count.
            BsonDocument group_stage = new()
            {
                { "_id", "$mainDelta" },
                { "count", new BsonDocument("$sum", 1) },
                { "total", new BsonDocument("$sum", "$mainDelta") }
            };

            // Ties on count put the larger amount first. Three 10000 records and three 5000
            // records rank 10000 first, with total 30000.
            BsonDocument sort_stage = new()
            {
                { "count", -1 },
                { "_id", -1 }
            };

            IAggregateFluent<BsonDocument> query = C.Aggregate()
                .Match(filter ?? F.Empty)
                .Group(group_stage)
                .Sort(sort_stage);

            // A limit of zero or less returns every group.
            if (limit > 0)
                query = query.Limit(limit);

            List<BsonDocument> docs = await query.ToListAsync();

            List<ChargeAmountRank> ls = new(docs.Count);

            foreach (BsonDocument doc in docs)
            {
                ls.Add(new ChargeAmountRank()
                {
                    unitAmount = doc["_id"].ToInt64(),
                    count = doc["count"].ToInt32(),
                    total = doc["total"].ToInt64()
                });
            }

            return ls;
        }

        /// <summary>refId → 환불 통계 (원거래마다 query하지 않도록 집계)</summary>
        public static async Task<Dictionary<string, LedgerRefundStat>> getRefundedMap(IEnumerable<string> _refIds)
        {
            // Nulls, empty strings and duplicate ids are removed before the query, so each id is
            // asked for once.
            List<string> ids = [.. (_refIds ?? Enumerable.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct()];

            Dictionary<string, LedgerRefundStat> map = [];

            if (ids.Count == 0) return map;   // [] IN 방어

            BsonDocument group_stage = new()
            {
                { "_id", "$_refId" },
                { "count", new BsonDocument("$sum", 1) },
                { "mainDelta", new BsonDocument("$sum", "$mainDelta") }
            };

            // Only Refund records are counted here. Other reversal types that point at the same id
            // do not appear in the map.
            FilterDefinition<Ledger> filter = F.In(i => i._refId, ids) & F.Eq(i => i.type, (int)LedgerType.Refund);

            List<BsonDocument> docs = await C.Aggregate()
                .Match(filter)
                .Group(group_stage)
                .ToListAsync();

            foreach (BsonDocument doc in docs)
            {
                BsonValue keyValue = doc["_id"];

                // Groups whose _refId key is null are skipped, so only referenced ids get entries.
                if (!keyValue.IsBsonNull)
                    map[keyValue.ToString()] = new LedgerRefundStat()
                    {
                        count = doc["count"].ToInt32(),
                        mainDelta = doc["mainDelta"].ToInt64()
                    };
            }

            return map;
        }

        /// <summary>환불가능액 = 충전 원거래 mainDelta + 기환불 합계 (음수는 0으로)</summary>
        public static long getRefundable(Ledger charge, LedgerRefundStat refunded)
        {
            // Only Charge records can be refunded. A null record or any other type yields 0.
            if (charge == null || charge.type != (int)LedgerType.Charge)
                return 0L;

            // The refunded sum is added to the charged amount and the result is clamped at zero.
            // For example, 10000 + (-3000) gives 7000, while 10000 + (-12000) gives 0. A null stat
            // counts as nothing refunded.
            return Math.Max(0L, charge.mainDelta + (refunded?.mainDelta ?? 0L));
        }

        /// <summary>충전 원거래 id 단건 기준 환불가능액</summary>
        public static async Task<long> getRefundableById(string _chargeId)
        {
            if (string.IsNullOrEmpty(_chargeId))
                return 0L;

            // An id with no stored record yields 0 before any refund query runs.
            Ledger charge = await getById(_chargeId);
            if (charge == null)
                return 0L;

            // The batch map is reused with a single id. When the id has no refunds,
            // GetValueOrDefault returns null, which getRefundable treats as 0.
            Dictionary<string, LedgerRefundStat> m = await getRefundedMap([_chargeId]);

            return getRefundable(charge, m.GetValueOrDefault(_chargeId));
        }

        /// <summary>수단 변경 허용 여부 — 매출이 실제로 발생한 type만 허용 (환불/취소/혜택 제외)</summary>
        public static bool isMethodChangeable(int type, int method, long mainDelta, long amount)
        {
            // 실수단만 대상
            if (!Lanrenor.PayMethods.realMethods.Contains(method))
                return false;

            // type별로 판정 기준이 다름 (Charge는 mainDelta, 판매 관련은 amount)
            return (LedgerType)type switch
            {
                LedgerType.Charge => mainDelta > 0,                       // 고객 지불 없는 무료 충전 제외
                LedgerType.ProductSale
                or LedgerType.ComboSale
                or LedgerType.ComboExchange => amount > 0,
                _ => false
            };
        }

        /// <summary>
        /// Applies the static check to this record's own fields. For example, a Charge with a real
        /// method but mainDelta 0 is not changeable.
        /// </summary>
        public bool isMethodChangeable() => isMethodChangeable(type, method, mainDelta, amount);

        /// <summary>_id 일치 건 중 하나라도 역거래(5/24/23)가 있으면 집합 반환 — N+1 방지</summary>
        public static async Task<HashSet<string>> getReversedIds(IEnumerable<string> _ids)
        {
            // The same cleanup of nulls, empty strings and duplicates is done here as in
            // getRefundedMap.
            List<string> ids = [.. (_ids ?? Enumerable.Empty<string>()).Where(i => !string.IsNullOrEmpty(i)).Distinct()];

            HashSet<string> set = [];

            if (ids.Count == 0) return set;   // [] IN 방어

            FilterDefinition<Ledger> filter = F.In(i => i._refId, ids)
                                            & F.In(i => i.type, reversalTypes);

            // Only the distinct _refId values among reversal records come back, so an id that was
            // reversed twice is returned once.
            List<string> refIds = await (await C.DistinctAsync(i => i._refId, filter)).ToListAsync();

            foreach (string refId in refIds)
                if (!string.IsNullOrEmpty(refId))
                    set.Add(refId);

            return set;
        }

        /// <summary>단건용 — 환불/취소 여부</summary>
        public static async Task<bool> isReversed(string _id)
        {
            // A null or empty id returns false without running a count query.
            return !string.IsNullOrEmpty(_id) && await count(F.Eq(i => i._refId, _id) & F.In(i => i.type, reversalTypes)) > 0;
        }

        /// <summary>단일 계정의 지갑 변동 원장 조회 (시간순)</summary>
        public static Task<List<Ledger>> getWalletListByAccountId(string _accountId)
        {
             // Records whose type is outside walletTypes, such as WalkInFee, are left out of the
             // result.
             return getList(
                F.Eq(i => i._accountId, _accountId) & F.In(i => i.type, walletTypes),
                S.Ascending(i => i.recordDate)
            );
        }

        /// <summary>
        /// True when either the main or the bonus balance changed by a nonzero amount.
        /// </summary>
        public bool isWalletMoved() => mainDelta != 0 || bonusDelta != 0;

        /// <summary>비고 최종 텍스트 — 자동 비고와 사용자 텍스트로 구성</summary>
        public string getNoteText() => AutoNotes.build(autoNotes, note);

        /// <summary>금액 — amount가 있으면 amount 우선, 없으면 mainDelta+bonusDelta 합계</summary>
        public long getAmount()
        {
            // A zero amount falls back to the sum of the deltas. For example, amount 0 with
            // mainDelta 5000 and bonusDelta 1000 gives 6000, while any nonzero amount is returned
            // as is.
            return amount == 0 ? mainDelta + bonusDelta : amount;
        }

        // 변동 타입 문구 매핑
        public static string getTypeName(int type)
        {
            string typeStr;
            // Each known type maps to a localized label key. Any other value becomes "-".
            switch ((LedgerType)type)
            {
                case LedgerType.Charge: typeStr = L.i["Ledger_Charge"]; break;
                case LedgerType.ChargeRevoke: typeStr = L.i["Ledger_ChargeRevoke"]; break;
                case LedgerType.Bonus: typeStr = L.i["Ledger_Bonus"]; break;
                case LedgerType.BonusRevoke: typeStr = L.i["Ledger_BonusRevoke"]; break;
                case LedgerType.Refund: typeStr = L.i["Ledger_Refund"]; break;
                case LedgerType.Use: typeStr = L.i["Ledger_Use"]; break;
                case LedgerType.TransferOut: typeStr = L.i["Ledger_TransferOut"]; break;
                case LedgerType.TransferIn: typeStr = L.i["Ledger_TransferIn"]; break;
                case LedgerType.TransferCancel: typeStr = L.i["Ledger_TransferCancel"]; break;
                case LedgerType.Adjust: typeStr = L.i["Ledger_Adjust"]; break;
                case LedgerType.ProductSale: typeStr = L.i["Ledger_ProductSale"]; break;
                case LedgerType.ComboSale: typeStr = L.i["Ledger_ComboSale"]; break;
                case LedgerType.ComboSaleCancel: typeStr = L.i["Ledger_ComboSaleCancel"]; break;
                case LedgerType.ProductSaleCancel: typeStr = L.i["Ledger_ProductSaleCancel"]; break;
                case LedgerType.ComboExchange: typeStr = L.i["Ledger_ComboExchange"]; break;
                case LedgerType.WalkInFee: typeStr = L.i["Ledger_WalkInFee"]; break;
                default: typeStr = $"-"; break;
            }

            return typeStr;
        }

        // 수단 문구
        public static string getMethodName(int method)
        {
            return Lanrenor.PayMethods.getName(method);
        }



        // 지갑 변동 타입
        public static readonly int[] walletTypes = new[] {
                                                            (int)LedgerType.Charge , (int)LedgerType.ChargeRevoke, 
                                                            (int)LedgerType.Bonus, (int)LedgerType.BonusRevoke, (int)LedgerType.Refund, (int)LedgerType.Use,
                                                            (int)LedgerType.TransferOut, (int)LedgerType.TransferIn, (int)LedgerType.TransferCancel,
                                                            (int)LedgerType.Adjust,
                                                            (int)LedgerType.ComboSale, (int)LedgerType.ComboSaleCancel, (int)LedgerType.ProductSale, (int)LedgerType.ProductSaleCancel,
                                                            (int)LedgerType.ComboExchange
                                                         };        

        public static readonly int[] transferTypes = [(int)LedgerType.TransferOut, (int)LedgerType.TransferIn, (int)LedgerType.TransferCancel];

        public static readonly int[] manualTypes = new[] { (int)LedgerType.Charge, (int)LedgerType.ChargeRevoke, (int)LedgerType.Bonus, (int)LedgerType.BonusRevoke,
                                                            (int)LedgerType.Refund, (int)LedgerType.TransferOut, (int)LedgerType.TransferIn, (int)LedgerType.TransferCancel,
                                                          (int)LedgerType.Adjust
                                                         };

        // 매출 집계 타입

        public static readonly  int[] pcRevenueTypes = new[] { (int)LedgerType.Charge, (int)LedgerType.ChargeRevoke, (int)LedgerType.Refund,
                                                      (int)LedgerType.ComboSale, (int)LedgerType.ComboSaleCancel,
                                                      (int)LedgerType.ComboExchange, (int)LedgerType.WalkInFee };

        public static readonly int[] productRevenueTypes = new[] { (int)LedgerType.ProductSale, (int)LedgerType.ProductSaleCancel };

        public static readonly int[] givenBackTypes = new[] { (int)LedgerType.ChargeRevoke, (int)LedgerType.Refund,
                                                       (int)LedgerType.ComboSaleCancel, (int)LedgerType.ProductSaleCancel };

        /// <summary>
        /// cashFlowTypes is pcRevenueTypes followed by productRevenueTypes, so it holds all nine
        /// revenue types of both sets.
        /// </summary>
        public static readonly int[] cashFlowTypes = [.. pcRevenueTypes, .. productRevenueTypes];

        /// <summary>
        /// getReversedIds and isReversed use this set to decide whether a record has been reversed.
        /// </summary>
        public static readonly int[] reversalTypes = new[] { (int)LedgerType.Refund, (int)LedgerType.ProductSaleCancel, (int)LedgerType.ComboSaleCancel };
    }
}
