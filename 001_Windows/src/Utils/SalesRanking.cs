using BelvoVex.Models;
using MongoDB.Driver;
using norveRio;

namespace BelvoVex.Utils
{
    /// <summary>
    /// 판매 랭킹 조회의 집계 조건 값.
    /// 지표·종류와 무관하게 기간/계정/카운터와 집계 기준 시각만 담으므로 캐시 키로 쓸 수 있다.
    /// </summary>
    /// <remarks>
    /// 빈 계정 값은 계정 전체 집계로 처리한다.
    /// </remarks>
    /// <param name="from">기간 조회 시작 시각</param>
    /// <param name="to">기간 조회 종료 시각</param>
    /// <param name="_accountId">조회 권한 계정 ObjectId</param>
    /// <param name="_counterAccountId">대상 카운터 계정 ObjectId</param>
    /// <param name="asOfUtc">집계 기준 UTC 시각</param>
    public sealed record SalesRankQuery(
        DateTime from,
        DateTime to,
        string _accountId,
        string _counterAccountId,
        DateTime asOfUtc
    );

    /// <summary>한 기간의 판매 랭킹 묶음(지표·종류별 목록).</summary>
    /// <remarks>각 목록은 <see cref="SalesRanking.limit"/> 항목 이내로 담긴다.</remarks>
    public class SalesRanks
    {
        public SalesRankQuery query { get; init; } = null!;
        public List<ProductSaleRank> products { get; init; } = new List<ProductSaleRank>();
        public List<ChargeAmountRank> charges { get; init; } = new List<ChargeAmountRank>();
        public List<ComboSaleRank> combos { get; init; } = new List<ComboSaleRank>();
    }

    /// <summary>판매 랭킹 상세 화면 한 행. 이익은 원가 미입력 시 없다.</summary>
    public class SalesRankDetailRow
    {
        /// <summary>1부터의 순위</summary>
        public int rank { get; init; }

        /// <summary>표시 이름. 충전은 "$5,000 충전"처럼 화면 언어로 미리 만든다.</summary>
        public string name { get; init; } = "";

        /// <summary>단가(그룹 행은 금액 ÷ 수량을 반올림한 근사값)</summary>
        public long unitPrice { get; init; }

        /// <summary>기간 내 변경으로 단가가 달라졌다면 가장 낮은 단가, 달라지지 않았으면 단가와 같은 값(충전은 고정)</summary>
        public long minPrice { get; init; }

        /// <summary>기간 내 변경으로 단가가 달라졌다면 가장 높은 단가, 달라지지 않았으면 단가와 같은 값(충전은 고정)</summary>
        public long maxPrice { get; init; }

        /// <summary>기간 내 단가가 달라졌는지 여부</summary>
        public bool isPriceVaried() => minPrice != maxPrice;

        /// <summary>수량</summary>
        public long quantity { get; init; }

        /// <summary>실매출</summary>
        public long amount { get; init; }

        /// <summary>원가(입력을 안 했거나 충전이면 없음)</summary>
        public long? costPrice { get; init; }

        /// <summary>실매출 - 원가 × 수량</summary>
        public long? profit { get; init; }

        /// <summary>이익 ÷ 실매출 (원가가 없으면 없음, $0 매출이면 이익률도 없음)</summary>
        public double? marginRate { get; init; }
    }

    /// <summary>판매 랭킹 상세의 합계 행.</summary>
    public class SalesRankDetailTotals
    {
        /// <summary>항목 수</summary>
        public int itemCount { get; init; }

        /// <summary>수량</summary>
        public long quantity { get; init; }

        /// <summary>실매출</summary>
        public long amount { get; init; }

        /// <summary>원가가 입력된 항목만의 이익 합계</summary>
        public long? profit { get; init; }

        /// <summary>원가가 입력된 항목만의 이익률(원가 입력 항목의 매출 대비)</summary>
        public double? marginRate { get; init; }

        /// <summary>조회 범위 안의 원가 미입력 항목 수(이익은 이들을 제외한 수치)</summary>
        public int noCostCount { get; init; }

        public static SalesRankDetailTotals of(IReadOnlyList<SalesRankDetailRow> rows, bool hasCost)
        {
            long quantity = 0;
            long amount = 0;
            long profit = 0;
            long costedAmount = 0;
            int costedCount = 0;

            foreach (SalesRankDetailRow row in rows)
            {
                quantity += row.quantity;
                amount += row.amount;
                if (row.profit is { } rowProfit)
                {
                    profit += rowProfit;
                    costedAmount += row.amount;
                    costedCount += 1;
                }
            }

            bool hasProfit = hasCost && costedCount > 0;
            return new SalesRankDetailTotals
            {
                itemCount = rows.Count,
                quantity = quantity,
                amount = amount,
                profit = hasProfit ? profit : null,
                marginRate = hasProfit && costedAmount > 0L
                    ? (double)profit / costedAmount
                    : null,
                noCostCount = hasCost ? rows.Count - costedCount : 0
            };
        }
    }

    /// <summary>
    /// 판매 랭킹 집계. 상품은 정산된 주문에서, 콤보는 콤보권에서,
    /// 충전은 출납 장부에서 구한다.
    /// </summary>
    public static class SalesRanking
    {
        /// <summary>종류별 상한</summary>
        public const int limit = 5;

        /// <summary>판매 랭킹을 한 번에 조회한다. 세 조회는 서로 독립이므로 동시에 실행한다.</summary>
        public static async Task<SalesRanks> getAsync(DateTime from, DateTime to,
            string _accountId, string _counterAccountId)
        {
            SalesRankQuery query = new SalesRankQuery(
                from: from, to: to,
                _accountId: _accountId, _counterAccountId: _counterAccountId,
                asOfUtc: DateTime.UtcNow);

            Task<List<ChargeAmountRank>> chargeTask = getChargesAsync(query, limit);
            Task<List<ProductSaleRank>> productTask = getProductsAsync(query, limit);
            Task<List<ComboSaleRank>> comboTask = getCombosAsync(query, limit);
            await Task.WhenAll(chargeTask, productTask, comboTask);

            return new SalesRanks
            {
                query = query,
                products = productTask.Result,
                charges = chargeTask.Result,
                combos = comboTask.Result
            };
        }

        /// <summary>금액별 충전 횟수 순위를 조회한다.</summary>
        /// <remarks>
        /// 충전은 출납 장부가 판매 기록이다. 실제 결제 수단(method)의 충전만 센다.
        /// </remarks>
        public static Task<List<ChargeAmountRank>> getChargesAsync(SalesRankQuery query, int limit)
            => Ledger.getChargeRanking(buildChargeFilter(query), limit);

        /// <summary>상품별 판매 순위를 조회한다.</summary>
        public static Task<List<ProductSaleRank>> getProductsAsync(SalesRankQuery query, int limit)
            => ProductOrder.getSaleRanking(buildOrderFilter(query), limit);

        /// <summary>콤보별 판매 순위를 조회한다.</summary>
        public static Task<List<ComboSaleRank>> getCombosAsync(SalesRankQuery query, int limit)
            => ComboTicket.getSaleRanking(query.from, query.to, limit,
                _issuedByAccountId: query._counterAccountId, _accountId: query._accountId,
                asOfUtc: query.asOfUtc);

        private static FilterDefinition<Ledger> buildChargeFilter(SalesRankQuery query)
        {
            return Ledger.buildFilter(
                    string.IsNullOrEmpty(query._accountId) ? null : new[] { query._accountId },
                    query.from, query.to,
                    new[] { (int)LedgerType.Charge },
                    query._counterAccountId)
                & wCollectionBase2<Ledger>.F.In(i => i.method, Lanrenor.PayMethods.realMethods)
                & wCollectionBase2<Ledger>.F.Lt(i => i.recordDate, query.asOfUtc);
        }

        private static FilterDefinition<ProductOrder> buildOrderFilter(SalesRankQuery query)
        {
            var filter = ProductOrder.buildFilter(
                    null, null, query.from, query.to,
                    new[] { (int)Lanrenor.ProductOrderState.Delivered },
                    _counterAccountId: query._counterAccountId)
                & wCollectionBase2<ProductOrder>.F.Lt(i => i.deliveredAt, query.asOfUtc);
            if (!string.IsNullOrEmpty(query._accountId))
                filter &= wCollectionBase2<ProductOrder>.F.Eq(i => i._accountId, query._accountId);
            return filter;
        }

        /// <summary>종류별 판매 랭킹 전체를 상세 화면 행으로 조회한다.</summary>
        public static async Task<List<SalesRankDetailRow>> getDetailAsync(SalesRankKind kind, SalesRankQuery query)
        {
            switch (kind)
            {
                case SalesRankKind.Product:
                    return await getProductDetailAsync(query);
                case SalesRankKind.Charge:
                    return (await getChargesAsync(query, 0)).Select((r, i) => new SalesRankDetailRow
                    {
                        rank = i + 1,
                        name = L.i.f("DailySales_ChargeUnitFormat", new object[] { Lanrenor.Money.format(r.unitAmount) }),
                        unitPrice = r.unitAmount,
                        minPrice = r.unitAmount,
                        maxPrice = r.unitAmount,
                        quantity = r.count,
                        amount = r.total
                    }).ToList();
                default:
                    return (await getCombosAsync(query, 0)).Select((r, i) => new SalesRankDetailRow
                    {
                        rank = i + 1,
                        name = r.comboName,
                        unitPrice = average(r.amount, r.count),
                        minPrice = r.minPrice,
                        maxPrice = r.maxPrice,
                        quantity = r.count,
                        amount = r.amount
                    }).ToList();
            }
        }

        /// <summary>상품 판매 랭킹에 상품 원가를 붙여 이익과 이익률을 구한다.</summary>
        private static async Task<List<SalesRankDetailRow>> getProductDetailAsync(SalesRankQuery query)
        {
            List<ProductSaleRank> ranks = await getProductsAsync(query, 0);
            List<string> productIds = ranks.Select(i => i._productId).OfType<string>().Distinct().ToList();

            Dictionary<string, long> costs = new Dictionary<string, long>();
            if (productIds.Count > 0)
            {
                List<Product> products = await wCollectionBase2<Product>.getList(
                    wCollectionBase2<Product>.F.In(i => i._id, productIds), null, null, 0, 0);
                foreach (Product product in products)
                {
                    if (!string.IsNullOrEmpty(product._id) && product.costPrice > 0L)
                        costs[product._id] = product.costPrice;
                }
            }

            List<SalesRankDetailRow> rows = new List<SalesRankDetailRow>(ranks.Count);
            for (int index = 0; index < ranks.Count; index++)
            {
                ProductSaleRank rank = ranks[index];
                long? costPrice = rank._productId != null && costs.TryGetValue(rank._productId, out long cost)
                    ? cost
                    : null;
                long? profit = costPrice.HasValue
                    ? rank.amount - costPrice.Value * rank.quantity
                    : null;

                rows.Add(new SalesRankDetailRow
                {
                    rank = index + 1,
                    name = rank.name,
                    unitPrice = average(rank.amount, rank.quantity),
                    minPrice = rank.minUnitPrice,
                    maxPrice = rank.maxUnitPrice,
                    quantity = rank.quantity,
                    amount = rank.amount,
                    costPrice = costPrice,
                    profit = profit,
                    marginRate = profit.HasValue && rank.amount > 0L
                        ? (double)profit.Value / rank.amount
                        : null
                });
            }
            return rows;
        }

        /// <summary>금액 ÷ 수량을 반올림한다. 수량이 없으면 0.</summary>
        private static long average(long amount, long count)
            => count > 0L
                ? (long)Math.Round((decimal)amount / count, MidpointRounding.AwayFromZero)
                : 0L;
    }
}
