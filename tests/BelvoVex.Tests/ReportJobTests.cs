using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using BelvoVex.Models;
using BelvoVex.Utils;
using Lanrenor;
using MongoDB.Bson;

namespace BelvoVex.Tests;

/// <summary>
/// 보고서(작업 10): 매장 기록·일매출·일별 분해·판매 순위 상세·상품 판매·거래 내역과 결제 수단 정정·엑셀 내보내기·모바일 보고.
/// 저장된 원장·세션·주문·로그를 MongoDB 대역에 넣고, 창이 부르는 보고 코드를 불러 계산된 수치를 본다.
/// 매장 전체를 세는 보고는 다른 테스트와 겹치지 않는 지난 날짜를 쓴다.
/// </summary>
[Collection("CounterDb")]
public sealed class ReportJobTests
{
    private static string newId() => ObjectId.GenerateNewId().ToString();

    // 원장 한 행: 충전·환불 계열은 지갑 금액(mainDelta), 판매는 amount 에 싣는다 (Wallet 이 남기는 그대로).
    private static async Task<Ledger> storeLedger(LedgerType type, PayMethod method, long value, DateTime local, string? staff, string? account = null)
    {
        bool isWallet = type is LedgerType.Charge or LedgerType.ChargeRevoke or LedgerType.Refund;
        return await Ledger.insert(new Ledger
        {
            _id = newId(), _accountId = account, type = (int)type, method = (int)method, _counterAccountId = staff,
            mainDelta = isWallet ? value : 0, amount = isWallet ? 0 : value, recordDate = local.ToUniversalTime(),
        });
    }

    private static ProductOrderLine line(string? productId, string name, long unitPrice, int quantity, int? sideOf = null) =>
        new() { _productId = productId, name = name, unitPrice = unitPrice, quantity = quantity, sideOf = sideOf };

    private static Task<ProductOrder> storeOrder(string staff, DateTime deliveredLocal, ProductOrderKind kind, params ProductOrderLine[] lines) =>
        ProductOrder.insert(new ProductOrder
        {
            _id = newId(), _counterAccountId = staff, kind = (int)kind, state = (int)ProductOrderState.Delivered, method = (int)PayMethod.Cash,
            lines = [.. lines], totalAmount = lines.Sum(i => i.unitPrice * i.quantity),
            requestedAt = deliveredLocal.ToUniversalTime(), deliveredAt = deliveredLocal.ToUniversalTime(),
        });

    private static Task<Session> storeSession(string? account, DateTime startLocal, DateTime endLocal, long billedMinutes = 0) =>
        Session.insert(new Session
        {
            _id = newId(), _accountId = account, state = (int)SessionState.Closed, billedMinutes = billedMinutes,
            startedAtUtc = startLocal.ToUniversalTime(), closedAtUtc = endLocal.ToUniversalTime(),
        });

    // 이용률은 지금의 UTC 오프셋으로 시간대를 나눈다(서머타임 차는 무시한다고 적혀 있다) — 같은 오프셋으로 시각을 잡는다.
    private static DateTime atNowOffset(DateTime wall) =>
        DateTime.SpecifyKind(wall - TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow), DateTimeKind.Utc);

    // 시스템 로그는 기다리지 않고 쓰인다 — 보일 때까지 잠깐 기다린다.
    private static async Task<List<SystemLog>> waitLogs(MongoDB.Driver.FilterDefinition<SystemLog> filter, int count)
    {
        for (int i = 0; i < 100; i++)
        {
            var found = await SystemLog.getList(filter);
            if (found.Count >= count) return found;
            await Task.Delay(50);
        }
        return await SystemLog.getList(filter);
    }

    [Fact]
    public async Task storeLogPeriodSalesFoldDaysMethodsAndLastMonthsBaseline()
    {
        string staff = newId();
        var march = new DateTime(2001, 3, 1);
        await storeLedger(LedgerType.Charge, PayMethod.Cash, 10000, march.AddDays(1).AddHours(10), staff);
        await storeLedger(LedgerType.ProductSale, PayMethod.Card, 5000, march.AddDays(1).AddHours(11), staff);
        await storeLedger(LedgerType.Refund, PayMethod.Cash, -2000, march.AddDays(4).AddHours(9), staff);
        await storeLedger(LedgerType.ProductSale, PayMethod.Wallet, 3000, march.AddDays(4).AddHours(9), staff); // 포인트 결제는 매출이 아니다
        await storeLedger(LedgerType.Charge, PayMethod.Bank, 7000, march.AddDays(-20), staff);                   // 2월: 전월 기준

        RevenuePeriod period = await Revenue.getPeriodAsync(march, march.AddMonths(1).AddDays(-1), PeriodMode.Month, null, staff);

        Assert.Equal(8000, period.totals.pc);
        Assert.Equal(5000, period.totals.product);
        Assert.Equal(8000, period.totals.getAmount(PayMethod.Cash));
        Assert.Equal(5000, period.totals.getAmount(PayMethod.Card));
        Assert.Equal(0, period.totals.getAmount(PayMethod.Wallet));
        Assert.Equal((-2000, 1), (period.totals.givenBack, period.totals.givenBackCount));
        Assert.Equal(31, period.days.Count);
        Assert.Equal(15000, period.days[1].totals.total);
        Assert.Equal(-2000, period.days[4].totals.total);
        Assert.Equal(7000, period.baseline!.pc);
    }

    [Fact]
    public async Task storeLogThisMonthsBaselineStopsWhereThisMonthStandsNow()
    {
        // 이번 달 합계는 지금까지만 센다: 전월 기준도 한 달 전 같은 시각까지만 센다.
        string staff = newId();
        DateTime thisMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        DateTime sameDayLastMonth = DateTime.Now.AddMonths(-1).Date;
        await storeLedger(LedgerType.Charge, PayMethod.Cash, 1000, sameDayLastMonth, staff);
        await storeLedger(LedgerType.Charge, PayMethod.Cash, 500, sameDayLastMonth.AddDays(1).AddMilliseconds(-1), staff);

        RevenuePeriod period = await Revenue.getPeriodAsync(thisMonth, thisMonth.AddMonths(1).AddDays(-1), PeriodMode.Month, null, staff);

        Assert.Equal(1000, period.baseline!.pc);
    }

    [Fact]
    public async Task storeLogUtilizationCountsTheHoursMemberSessionsCross()
    {
        ClientLocal seat = await ClientLocal.insert(new ClientLocal { _id = newId(), ip = Random.Shared.NextInt64(1, uint.MaxValue), number = 901, registerDate = DateTime.UtcNow });
        var day = new DateTime(2001, 3, 10);
        await storeSession(newId(), atNowOffset(day.AddHours(10.5)), atNowOffset(day.AddHours(12.5)));
        await storeSession(null, day.AddHours(9), day.AddHours(15)); // 계정 없는 세션은 세지 않는다

        UtilizationTotals totals = await Utilization.getAsync(day, day);
        await ClientLocal.deleteOneById(seat._id); // 좌석 수는 다른 테스트와 나눠 쓴다


        Assert.True(totals.seats >= 1);
        Assert.Equal(new long[] { 0, 1, 1, 0 }, totals.usedPoints.Skip(10).Take(4).ToArray());
        Assert.All(totals.observedDays, i => Assert.Equal(1, i));
    }

    [Fact]
    public async Task storeLogMemberVisitsAndSalesCountSessionsRevisitsAndDailyAverages()
    {
        string a = newId(), b = newId();
        var day = new DateTime(2002, 4, 1);
        await storeSession(a, day.AddHours(9), day.AddHours(10), 30);
        await storeSession(a, day.AddHours(13), day.AddHours(14), 50);
        await storeSession(a, day.AddDays(1).AddHours(9), day.AddDays(1).AddHours(10), 40);
        await storeSession(b, day.AddDays(1).AddHours(11), day.AddDays(1).AddHours(12), 60);
        await storeSession(b, day.AddDays(-12), day.AddDays(-12).AddHours(1), 60); // 기간 전 방문이 있으면 재방문
        await storeLedger(LedgerType.Charge, PayMethod.Cash, 10000, day.AddHours(9), null, a);
        await storeLedger(LedgerType.ProductSale, PayMethod.Wallet, 3000, day.AddHours(9), null, a);

        VisitTotals store = await Visits.getAsync(day, day.AddDays(1));
        Assert.Equal((2, 4, 2), (store.visitors, store.visits, store.revisitors));

        VisitTotals member = await Visits.getAsync(day, day.AddDays(1), a);
        Assert.Equal((1, 3, 2), (member.visitors, member.visits, member.visitDays));
        Assert.Equal(60, member.avgDailyMinutes);
        Assert.Equal(5000, member.avgDailyAmount);

        RevenuePeriod sales = await Revenue.getPeriodAsync(day, day.AddDays(1), PeriodMode.Custom, [a]);
        Assert.Equal(10000, sales.totals.total);
        Assert.Null(sales.baseline);
    }

    [Fact]
    public async Task storeLogClientLogRecordsSeatStateRunsAndFiltersThem()
    {
        var client = new ClientLocal { _id = newId(), number = 902, name = "VIP" };
        var session = new Session { _id = newId(), _accountId = newId(), loginId = "cl-user" };
        var day = new DateTime(2002, 5, 3);
        var start = day.AddHours(10).ToUniversalTime();

        await ClientLog.transitAsync(client, ClientState.InUse, start, session);
        await ClientLog.transitAsync(client, ClientState.InUse, start.AddMinutes(5), session); // 같은 상태는 새 행이 아니다
        await ClientLog.transitAsync(client, ClientState.Idle, start.AddHours(2));

        List<ClientLog> all = await ClientLog.getList(ClientLog.buildFilter(client._id, day, day, null));
        Assert.Equal(2, all.Count);
        List<ClientLog> inUse = await ClientLog.getList(ClientLog.buildFilter(client._id, day, day, [(int)ClientState.InUse], false));
        ClientLog run = Assert.Single(inUse);
        Assert.Equal(("cl-user", 902, "VIP"), (run.loginId, run.seatNumber, run.seatName));
        Assert.Equal(start.AddHours(2), run.endDate);
    }

    [Fact]
    public async Task storeLogSystemLogIsWrittenAndFoundByKeywordPeriodActionAndStaff()
    {
        string staff = newId();
        var previous = Global.currentAccount;
        var at = new DateTime(2002, 6, 7, 15, 0, 0).ToUniversalTime();
        try
        {
            Global.currentAccount = new Account { _id = staff };
            SystemLog.write(SystemLogAction.OrderCanceled, "Kim.A", numbers: new() { ["amount"] = 4000 }, recordDate: at);
            SystemLog.write(SystemLogAction.OrderCanceled, "KimXA", recordDate: at);
            SystemLog.write(SystemLogAction.ChargeRevoke, "Kim.A", recordDate: at.AddDays(1));
        }
        finally
        {
            Global.currentAccount = previous;
        }
        var staffOnly = SystemLog.buildFilter(null, null, null, null, null, staff);
        Assert.Equal(3, (await waitLogs(staffOnly, 3)).Count);

        var day = at.ToLocalTime().Date;
        List<SystemLog> found = await SystemLog.getList(SystemLog.buildFilter(" kim.a ", day, day, null, [(int)SystemLogAction.OrderCanceled], staff));
        SystemLog log = Assert.Single(found);
        Assert.Equal(("Kim.A", (int)SystemLogAction.OrderCanceled / 100, 4000L), (log.target, log.type, log.numbers["amount"]));
    }

    [Fact]
    public async Task dailySalesFoldTheDayAndRankItsChargesAndProducts()
    {
        string staff = newId();
        var day = new DateTime(2002, 7, 8);
        await storeLedger(LedgerType.Charge, PayMethod.Cash, 10000, day.AddHours(9), staff);
        await storeLedger(LedgerType.Charge, PayMethod.Cash, 10000, day.AddHours(10), staff);
        await storeLedger(LedgerType.Charge, PayMethod.Card, 20000, day.AddHours(11), staff);
        await storeLedger(LedgerType.Charge, PayMethod.Cash, 50000, day.AddDays(1), staff); // 다음 날
        await storeLedger(LedgerType.ProductSale, PayMethod.Cash, 6000, day.AddHours(12), staff);
        string coffee = newId();
        await storeOrder(staff, day.AddHours(12), ProductOrderKind.CounterSale, line(coffee, "Coffee", 2000, 3));

        RevenueTotals totals = Revenue.fold(await Ledger.getSummary(Ledger.buildFilter(null, day, day, Ledger.cashFlowTypes, staff)));
        Assert.Equal((40000L, 6000L), (totals.pc, totals.product));
        Assert.Equal((26000L, 3), (totals.getAmount(PayMethod.Cash), totals.getCount(PayMethod.Cash)));

        SalesRanks ranks = await SalesRanking.getAsync(day, day, null, staff);
        Assert.Equal([(10000L, 2, 20000L), (20000L, 1, 20000L)], ranks.charges.Select(i => (i.unitAmount, i.count, i.total)));
        ProductSaleRank product = Assert.Single(ranks.products);
        Assert.Equal((coffee, "Coffee", 3L, 6000L), (product._productId, product.name, product.quantity, product.amount));
    }

    [Fact]
    public async Task dailyBreakdownSplitsPcAndProductCategoriesByMethod()
    {
        string staff = newId();
        var day = new DateTime(2002, 8, 9);
        ProductCategory category = await ProductCategory.insert(new ProductCategory { _id = newId(), name = "bd-drinks", sortOrder = 1, registerDate = DateTime.UtcNow });
        Product tea = await Product.insert(new Product
        {
            _id = newId(), name = "Tea", registerDate = DateTime.UtcNow, categories = [new ProductCategoryRef { _categoryId = category._id }],
        });
        await storeLedger(LedgerType.Charge, PayMethod.Card, 10000, day.AddHours(9), staff);
        Ledger sale = await storeLedger(LedgerType.ProductSale, PayMethod.Cash, 7000, day.AddHours(10), staff);
        await ProductOrder.insert(new ProductOrder
        {
            _id = newId(), _ledgerId = sale._id, _counterAccountId = staff, state = (int)ProductOrderState.Delivered,
            lines = [line(tea._id, "Tea", 3000, 2), line(newId(), "Ice", 1000, 1, sideOf: 0)], totalAmount = 7000,
        });

        RevenueBreakdownResult result = await RevenueBreakdown.getAsync(new RevenueBreakdownQuery(day, day, null, staff, DateTime.UtcNow), []);

        Assert.True(result.isSingleStaff);
        int cash = result.methods.IndexOf((int)PayMethod.Cash), card = result.methods.IndexOf((int)PayMethod.Card);
        int pc = result.groups.FindIndex(i => i.kind == BreakdownGroupKind.Pc);
        int drinks = result.groups.FindIndex(i => i._categoryId == category._id);
        int side = result.groups.FindIndex(i => i.kind == BreakdownGroupKind.Side);
        Assert.Equal(10000, result.grand.get(pc, card));
        Assert.Equal(6000, result.grand.get(drinks, cash));
        Assert.Equal(1000, result.grand.get(side, cash));
        Assert.DoesNotContain(result.groups, i => i.kind == BreakdownGroupKind.Uncategorized);
        Assert.Equal(17000, Assert.Single(result.days).sum.getTotal());
        Assert.Equal(staff, Assert.Single(result.staffTotals)._counterAccountId);
    }

    [Fact]
    public async Task salesRankDetailAddsCostProfitAndMarginToTheProductRanks()
    {
        string staff = newId();
        var day = new DateTime(2002, 9, 10);
        Product cola = await Product.insert(new Product { _id = newId(), name = "Cola", costPrice = 1000, registerDate = DateTime.UtcNow });
        string noCost = newId();
        await storeOrder(staff, day.AddHours(9), ProductOrderKind.CounterSale, line(cola._id, "Cola", 3000, 2), line(noCost, "Chips", 2000, 1));
        await storeOrder(staff, day.AddHours(15), ProductOrderKind.SeatOrder, line(cola._id, "Cola", 3500, 1)); // 기간 중 단가 변경

        var query = new SalesRankQuery(day, day, null, staff, DateTime.UtcNow);
        List<SalesRankDetailRow> rows = await SalesRanking.getDetailAsync(SalesRankKind.Product, query);

        Assert.Equal(2, rows.Count);
        SalesRankDetailRow top = rows[0];
        Assert.Equal((1, "Cola", 3L, 9500L, 3167L), (top.rank, top.name, top.quantity, top.amount, top.unitPrice));
        Assert.Equal((3000L, 3500L, 1000L, 6500L), (top.minPrice, top.maxPrice, top.costPrice, top.profit));
        Assert.Equal(6500.0 / 9500, top.marginRate!.Value, 6);
        Assert.Null(rows[1].profit);

        SalesRankDetailTotals totals = SalesRankDetailTotals.of(rows, true);
        Assert.Equal((2, 4L, 11500L, 6500L, 1), (totals.itemCount, totals.quantity, totals.amount, totals.profit, totals.noCostCount));
        Assert.Equal(6500.0 / 9500, totals.marginRate!.Value, 6);
    }

    [Fact]
    public async Task productSalesSummarizeDeliveredOrdersWithGiftsApart()
    {
        string staff = newId();
        var day = new DateTime(2002, 10, 11);
        await storeOrder(staff, day.AddHours(9), ProductOrderKind.CounterSale, line(newId(), "Latte", 3000, 1), line(newId(), "Cake", 2000, 1));
        await storeOrder(staff, day.AddHours(10), ProductOrderKind.CounterGift, line(newId(), "Water", 3000, 1));
        await storeOrder(staff, day.AddHours(11), ProductOrderKind.ComboGift, line(newId(), "Juice", 2000, 1));
        await storeOrder(staff, day.AddDays(1), ProductOrderKind.CounterSale, line(newId(), "Latte", 3000, 1));
        var canceled = await storeOrder(staff, day.AddHours(12), ProductOrderKind.CounterSale, line(newId(), "Latte", 3000, 1));
        await ProductOrder.updateOne(ProductOrder.Fid(canceled._id), false, ProductOrder.U.Set(i => i.state, (int)ProductOrderState.Canceled));

        int[] delivered = [(int)ProductOrderState.Delivered];
        ProductOrderSummary summary = await ProductOrder.getSummary(ProductOrder.buildFilter(null, null, day, day, delivered, null, staff));
        Assert.Equal((3, 4L, 1, 1), (summary.count, summary.lineCount, summary.giftCount, summary.comboGiftCount));
        Assert.Equal((5000L, 3000L, 2000L), (summary.amount, summary.giftAmount, summary.comboGiftAmount));

        // 검색어는 품목명에서 찾는다
        ProductOrderSummary latte = await ProductOrder.getSummary(ProductOrder.buildFilter(null, "latte", day, day, delivered, null, staff));
        Assert.Equal((1, 5000L), (latte.count, latte.amount));
    }

    [Fact]
    public async Task transactionHistoryShowsRefundsAgainstTheirCharge()
    {
        ClientAccount account = await ClientAccount.insert("tx-" + newId(), new string('b', 64), "Lee", "", "", "", "");
        WalletResult charge = await Wallet.chargeAsync(account._id!, PayMethod.Cash, 10000, null);
        WalletResult refund = await Wallet.refundAsync(account._id!, PayMethod.Cash, 3000, null, charge.ledgerId!, null);
        Assert.True(refund.isOk);

        List<Ledger> rows = await Ledger.getList(Ledger.buildFilter([account._id!], null, null, Ledger.walletTypes), Ledger.S.Descending(i => i.recordDate));
        Assert.Equal(2, rows.Count);
        Assert.Equal(-3000, rows.Single(i => i.type == (int)LedgerType.Refund).mainDelta);
        Assert.Equal(-3000, (await Ledger.getRefundedMap([charge.ledgerId!]))[charge.ledgerId!].mainDelta);
        Assert.Equal(7000, await Ledger.getRefundableById(charge.ledgerId!));
        Assert.Contains(charge.ledgerId!, await Ledger.getReversedIds(rows.Select(i => i._id)));
        Assert.All(rows, i => Assert.True(Wallet.verifyLedger(i)));
    }

    [Fact]
    public async Task payMethodChangeMovesTheSaleAndItsOrderAndLogsIt()
    {
        string staff = newId();
        var previous = Global.currentAccount;
        try
        {
            Global.currentAccount = new Account { _id = staff };
            ClientAccount account = await ClientAccount.insert("pm-" + newId(), new string('c', 64), "Park", "", "", "", "");
            WalletResult sale = await Wallet.recordSaleAsync(account._id!, LedgerType.ProductSale, PayMethod.Cash, 6000, null, null, null);
            ProductOrder order = await ProductOrder.insert(new ProductOrder
            {
                _id = newId(), _accountId = account._id, _ledgerId = sale.ledgerId, method = (int)PayMethod.Cash,
                state = (int)ProductOrderState.Delivered, lines = [line(newId(), "Ramen", 6000, 1)], totalAmount = 6000,
            });

            MethodChangeResult result = await PayMethodChange.applyAsync(sale.ledgerId!, PayMethod.Card);
            Assert.True(result.isOk);
            Assert.True(result.isLedgerChanged);

            Ledger stored = await Ledger.getById(sale.ledgerId!);
            Assert.Equal(((int)PayMethod.Card, (int)PayMethod.Cash, staff), (stored.method, stored.methodOrigin, stored._methodChangedBy));
            Assert.True(Wallet.verifyLedger(stored));
            Assert.Equal((int)PayMethod.Card, (await ProductOrder.getById(order._id)).method);

            var logs = await waitLogs(SystemLog.F.Eq(i => i._refId, order._id), 1);
            SystemLog log = Assert.Single(logs);
            Assert.Equal((int)SystemLogAction.OrderMethodChanged, log.action);
            Assert.Equal(((int)PayMethod.Cash, (int)PayMethod.Card, 6000L), (log.codes["fromMethod"], log.codes["method"], log.numbers["amount"]));
        }
        finally
        {
            Global.currentAccount = previous;
        }
    }

    [Fact]
    public async Task excelExportStreamsStoredRowsInChunksIntoTheWorkbook()
    {
        string staff = newId();
        var day = new DateTime(2002, 11, 12);
        for (int i = 1; i <= 3; i++)
            await storeLedger(LedgerType.Charge, PayMethod.Cash, i * 1000, day.AddHours(8 + i), staff);
        var scope = new ExportScope<Ledger>(Ledger.buildFilter(null, day, day, null, staff), 3);

        async IAsyncEnumerable<Ledger> rows()
        {
            await foreach (List<Ledger> chunk in DbChunks.readAsync(Ledger.C, scope.filter, Ledger.S.Ascending(i => i.recordDate), 2))
                foreach (Ledger row in chunk) yield return row;
        }
        var job = new ExcelExportJob<Ledger>
        {
            sheetName = "Tx: 11/2002", expectedCount = scope.count, rows = rows,
            columns = [new("Date", 20, XlsxKind.DateTime, i => i.recordDate.ToLocalTime()), new("Amount", 14, XlsxKind.Number, i => i.mainDelta, "Wallet")],
        };

        string path = Path.Combine(Path.GetTempPath(), "bv-export-" + newId() + ".xlsx");
        try
        {
            MethodInfo write = typeof(ExcelExport).GetMethod("writeAsync", BindingFlags.NonPublic | BindingFlags.Static)!.MakeGenericMethod(typeof(Ledger));
            int count = await (Task<int>)write.Invoke(null, [job, path + ".tmp", path])!;

            Assert.Equal(3, count);
            Assert.False(File.Exists(path + ".tmp"));
            using var zip = ZipFile.OpenRead(path);
            XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
            var amounts = sheet.Descendants(ns + "row").Skip(2).Select(r => r.Elements(ns + "c").ElementAt(1).Value);
            Assert.Equal(["1000", "2000", "3000"], amounts);
            // 그룹 머리줄: 그룹 없는 열은 두 머리줄을 합치고, 거르기는 아래 머리줄부터. 시트 이름에 못 쓰는 글자는 바꾼다
            Assert.Equal("Wallet", sheet.Descendants(ns + "row").First().Elements(ns + "c").ElementAt(1).Value);
            Assert.Equal("A1:A2", sheet.Descendants(ns + "mergeCell").Single().Attribute("ref")!.Value);
            Assert.Equal("A2:B5", sheet.Descendants(ns + "autoFilter").Single().Attribute("ref")!.Value);
            // 시트 요소 순서: 거르기(autoFilter)가 합친 칸(mergeCells)보다 앞이어야 엑셀이 파일을 고치지 않는다
            Assert.Equal(["autoFilter", "mergeCells"], sheet.Root!.Elements().SkipWhile(e => e.Name.LocalName != "sheetData").Skip(1).Select(e => e.Name.LocalName));
            Assert.Equal("Tx_ 11_2002", XDocument.Load(zip.GetEntry("xl/workbook.xml")!.Open()).Descendants(ns + "sheet").Single().Attribute("name")!.Value);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task mobileSalesReportFoldsTotalsStaffMethodsAndRanks()
    {
        string staff = "mobile-" + newId();
        await Account.insert(new Account { _id = staff, name = "", registrationDate = DateTime.UtcNow });
        var now = DateTime.Now;
        var range = MobileSalesReport.resolve(MobileAppSalesPeriod.Custom, 20040501, 20040502, now)!.Value;
        await storeLedger(LedgerType.Charge, PayMethod.Cash, 10000, range.from.AddHours(10), staff);
        await storeLedger(LedgerType.ProductSale, PayMethod.Card, 4000, range.from.AddDays(1).AddHours(10), staff);
        await storeLedger(LedgerType.Refund, PayMethod.Cash, -1000, range.from.AddDays(1).AddHours(11), null);
        await storeOrder(staff, range.from.AddDays(1).AddHours(10), ProductOrderKind.CounterSale, line(newId(), "Coffee", 2000, 2));

        MobileAppSales report = await MobileSalesReport.buildAsync(range, now);

        Assert.Equal((20040501, 20040502), (report.from, report.to));
        Assert.Equal((9000L, 4000L), (report.total.pc, report.total.product));
        Assert.Null(report.baseline);
        Assert.Equal((9000L, 2, 4000L, 1), (report.methods.cash, report.methods.cashCount, report.methods.card, report.methods.cardCount));
        Assert.Equal((-1000L, 1), (report.methods.givenBack, report.methods.givenBackCount));
        Assert.Equal([(staff, 10000L, 4000L), (null, -1000L, 0L)], report.staffs.Select(i => (i.staffId, i.pc, i.product)));
        Assert.Equal((2L, 4000L), (report.ranks.products.Single().quantity, report.ranks.products.Single().amount));
        Assert.Equal(10000L, report.ranks.charges.Single().minPrice);
    }

    [Fact]
    public async Task mobileStatsReportStampsVisitsAndUtilizationOfThePeriod()
    {
        var now = DateTime.Now;
        var range = MobileSalesReport.resolve(MobileAppSalesPeriod.Custom, 20040601, 20040601, now)!.Value;
        ClientLocal seat = await ClientLocal.insert(new ClientLocal { _id = newId(), ip = Random.Shared.NextInt64(1, uint.MaxValue), number = 903, registerDate = DateTime.UtcNow });
        string member = newId();
        await storeSession(member, atNowOffset(range.from.AddHours(9)), atNowOffset(range.from.AddHours(10.5)), 91);
        await storeSession(member, atNowOffset(range.from.AddHours(20)), atNowOffset(range.from.AddHours(21)), 0);

        MobileAppVisits visits = await MobileStatsReport.buildVisitsAsync(range, now);
        Assert.Equal((1, 2, 1, 91L), (visits.visitors, visits.visits, visits.revisitors, visits.avgDailyMinutes));
        Assert.Equal((20040601, 20040601), (visits.from, visits.to));

        MobileAppUtilization utilization = await MobileStatsReport.buildUtilizationAsync(range, now);
        await ClientLocal.deleteOneById(seat._id);
        Assert.Equal(24, utilization.usedPoints.Count);
        Assert.Equal(1, utilization.usedPoints[10]);
        Assert.Equal(1, utilization.usedPoints[20]);
        Assert.Equal(new DateTimeOffset(now).ToUnixTimeMilliseconds(), utilization.asOfMs);
    }

    [Fact]
    public async Task mobileLogsReportPagesTheStaffsCancelAndRefundLogs()
    {
        string staff = newId();
        var now = DateTime.Now;
        var range = MobileSalesReport.resolve(MobileAppSalesPeriod.Custom, 20040701, 20040701, now)!.Value;
        ProductOrder order = await storeOrder(staff, range.from.AddHours(9), ProductOrderKind.SeatOrder, line(newId(), "Noodle", 3000, 1), line(newId(), "Egg", 500, 1, sideOf: 0));
        SystemLog log(SystemLogAction action, int minutes, string? refId = null) => new()
        {
            _id = newId(), type = (int)action / 100, action = (int)action, _counterAccountId = staff, target = action.ToString(),
            numbers = new() { ["amount"] = -3500 }, refKind = refId == null ? 0 : (int)SystemLogRef.ProductOrder, _refId = refId,
            recordDate = range.from.AddHours(10).AddMinutes(minutes).ToUniversalTime(),
        };
        await SystemLog.insert(log(SystemLogAction.OrderCanceled, 1, order._id));
        await SystemLog.insert(log(SystemLogAction.Refund, 2));
        await SystemLog.insert(log(SystemLogAction.ChargeRevoke, 3));

        var ticket = new MobileRelayTicket { logKind = (int)MobileAppLogKind.OrderCancel, logStaffId = staff };
        MobileAppLogs first = await MobileLogsReport.buildAsync(range, ticket, now);
        MobileAppLogEntry entry = Assert.Single(first.entries);
        Assert.Equal((1, false, 3500L), (first.total, first.hasMore, entry.amount));
        Assert.Equal(["Noodle", "+ Egg"], entry.lines!.Select(i => i.name));
        Assert.Equal(((byte)1, (byte)PayMethod.Cash), (entry.payState, entry.method));
        Assert.Equal(3, first.kindCounts.Sum(i => i.count));

        // 다음 쪽: 이 항목보다 앞선 기록만
        ticket = new MobileRelayTicket { logKind = (int)MobileAppLogKind.All, logStaffId = staff, logBeforeId = entry.id, logBeforeMs = entry.atMs };
        Assert.Empty((await MobileLogsReport.buildAsync(range, ticket, now)).entries);
    }
    [Fact]
    public async Task payMethodChangeTakesOnlyRealPaidRowsOnceUntouchedAndKeepsTheFirstMethod()
    {
        ClientAccount account = await ClientAccount.insert("pmr-" + newId(), new string('d', 64), "Choi", "", "", "", "");
        string charge = (await Wallet.chargeAsync(account._id!, PayMethod.Cash, 5000, null)).ledgerId!;

        MethodChangeResult same = await PayMethodChange.applyAsync(charge, PayMethod.Cash);
        Assert.True(same.isOk);
        Assert.False(same.isLedgerChanged);
        Assert.Equal(MethodChangeFailReason.InvalidMethod, (await PayMethodChange.applyAsync(charge, PayMethod.Wallet)).reason);

        // 두 번 바꿔도 원래 수단은 처음 것, 로그는 실제로 바뀐 두 번만
        Assert.True((await PayMethodChange.applyAsync(charge, PayMethod.Card)).isOk);
        Assert.True((await PayMethodChange.applyAsync(charge, PayMethod.Bank)).isOk);
        Ledger stored = await Ledger.getById(charge);
        Assert.Equal(((int)PayMethod.Bank, (int)PayMethod.Cash), (stored.method, stored.methodOrigin));
        var logs = await waitLogs(SystemLog.F.Eq(i => i._refId, charge) & SystemLog.F.Eq(i => i.action, (int)SystemLogAction.ChargeMethodChanged), 2);
        Assert.Equal([(int)PayMethod.Cash, (int)PayMethod.Card], logs.Select(i => i.codes["fromMethod"]).Order());

        string bonus = (await Wallet.bonusAsync(account._id!, 1000, null)).ledgerId!;
        Assert.Equal(MethodChangeFailReason.NotChangeable, (await PayMethodChange.applyAsync(bonus, PayMethod.Card)).reason);

        MethodChangeResult missing = await PayMethodChange.applyAsync(newId(), PayMethod.Card);
        Assert.Equal(MethodChangeFailReason.LedgerNotFound, missing.reason);
        Assert.NotEqual("", missing.getMessage());

        // 취소된 판매, DB에서 손댄 행
        string sale = (await Wallet.recordSaleAsync(account._id!, LedgerType.ProductSale, PayMethod.Cash, 3000, null, null, null)).ledgerId!;
        Assert.True((await Wallet.cancelSaleAsync(account._id!, await Ledger.getById(sale), LedgerType.ProductSaleCancel, null)).isOk);
        Assert.Equal(MethodChangeFailReason.Reversed, (await PayMethodChange.applyAsync(sale, PayMethod.Card)).reason);
        await Ledger.updateOne(Ledger.Fid(charge), false, Ledger.U.Set(i => i.mainDelta, 50000));
        Assert.Equal(MethodChangeFailReason.Tampered, (await PayMethodChange.applyAsync(charge, PayMethod.Cash)).reason);
        // PayMethodChangeWindow 의 사전 확인 사유도 문구가 있다
        Assert.DoesNotContain("", new[] { MethodChangeFailReason.WalletPunishment, MethodChangeFailReason.HasRefundLedger }.Select(r => MethodChangeResult.fail(r).getMessage()));
    }

    [Fact]
    public async Task reportDaysFollowTheLocalTimeZoneAndStopAtTheAsOfTime()
    {
        string? previousTz = Environment.GetEnvironmentVariable("TZ");
        try
        {
            Environment.SetEnvironmentVariable("TZ", "Asia/Seoul");
            TimeZoneInfo.ClearCachedData();
            string staff = newId();
            var lateUtc = new DateTime(2005, 6, 1, 14, 30, 0, DateTimeKind.Utc); // 6/1 23:30 KST
            await storeLedger(LedgerType.Charge, PayMethod.Cash, 1000, lateUtc.ToLocalTime(), staff);
            await storeLedger(LedgerType.Charge, PayMethod.Cash, 2000, lateUtc.AddHours(1).ToLocalTime(), staff); // 6/2 00:30 KST, UTC로는 아직 6/1

            var june1 = new DateTime(2005, 6, 1);
            RevenuePeriod days = await Revenue.getPeriodAsync(june1, june1.AddDays(1), PeriodMode.Custom, null, staff);
            Assert.Equal([1000L, 2000L], days.days.Select(i => i.totals.total));
            Assert.Equal(1000, (await Revenue.getPeriodAsync(june1, june1, PeriodMode.Custom, null, staff)).totals.total);

            // 모바일 '오늘'은 현지 자정부터
            var now = new DateTime(2005, 6, 2, 0, 40, 0);
            var today = MobileSalesReport.resolve(MobileAppSalesPeriod.Today, 0, 0, now)!.Value;
            MobileAppSales report = await MobileSalesReport.buildAsync(today, now);
            Assert.Equal((2000L, 0L, 540), (report.total.pc, report.baseline!.pc, report.utcOffsetMin));

            // 집계 시점 뒤에 찍힌 기록은 기간 합계에 들지 않는다
            string later = newId();
            await storeLedger(LedgerType.Charge, PayMethod.Cash, 3000, DateTime.Now.AddHours(1), later);
            Assert.Equal(0, (await Revenue.getPeriodAsync(DateTime.Today, DateTime.Today.AddDays(1), PeriodMode.Custom, null, later)).totals.total);
            await Ledger.deleteMany(Ledger.F.Eq(i => i._counterAccountId, later)); // 오늘 매출을 세는 다른 테스트를 위해
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", previousTz);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
