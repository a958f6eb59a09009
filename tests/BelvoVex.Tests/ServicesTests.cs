using System.IO.Compression;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using BelvoVex.Utils;
using Lanrenor;

namespace BelvoVex.Tests;

/// <summary>BelvoVex 서비스: 카운터 서비스 파이프, 서명된 원격 요청, 모바일 보고 기간, 엑셀 내보내기, 좌석 PC 패킷 번호.</summary>
public sealed class ServicesTests
{
    // 카운터 서비스(ObteRex)처럼 파이프 한 번을 받아 답한다. 답을 만들 때 요청을 넘겨준다.
    private static async Task serveOnceAsync(Func<CounterServiceRequest, CounterServiceResponse> answer)
    {
        using var server = new NamedPipeServerStream(CounterServiceProtocol.pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var cancel = new CancellationTokenSource(10_000);
        await server.WaitForConnectionAsync(cancel.Token);
        var request = await CounterServiceProtocol.readAsync<CounterServiceRequest>(server, cancel.Token);
        await CounterServiceProtocol.writeAsync(server, answer(request!), cancel.Token);
    }

    [Fact]
    public async Task counterServiceLinkAsksTheServiceAndJudgesItsAnswer()
    {
        // 시간대가 핀된 서비스의 상태 답
        var serving = serveOnceAsync(r => new CounterServiceResponse
        {
            v = 1, nonce = r.nonce, result = (int)CounterServiceResult.Ok,
            desiredTimeZoneId = "SE Asia Standard Time", serviceVersion = "1.2.3",
        });
        CounterServiceLink.Reply reply = await CounterServiceLink.statusAsync(7, false);
        await serving;
        Assert.Equal(CounterServiceLink.Availability.Ok, reply.availability);
        Assert.Equal("SE Asia Standard Time", reply.response!.desiredTimeZoneId);

        // 핀이 없다고 거절한 답은 믿지 않는다
        serving = serveOnceAsync(r => new CounterServiceResponse { v = 1, nonce = r.nonce, result = (int)CounterServiceResult.RejectedUntrusted });
        reply = await CounterServiceLink.setTimeZoneAsync("UTC");
        await serving;
        Assert.Equal(CounterServiceLink.Availability.Untrusted, reply.availability);

        // 다른 요청의 nonce로 온 답은 답이 아니다
        serving = serveOnceAsync(r => new CounterServiceResponse { v = 1, nonce = "other", result = (int)CounterServiceResult.Ok });
        reply = await CounterServiceLink.startDbAsync(false);
        await serving;
        Assert.Equal(CounterServiceLink.Availability.NoResponse, reply.availability);
        Assert.Null(reply.response);
    }

    [Fact]
    public void counterServiceEventsBecomeLogEntriesExceptTheCountersOwnPin()
    {
        var corrected = CounterServiceText.map(new CounterServiceEvent
        {
            kind = (int)CounterServiceEventKind.ClockCorrected, offsetMs = -1500, source = (int)CounterServiceClockSource.Network,
        });
        Assert.Equal(Models.SystemLogAction.ClockCorrected, corrected!.action);
        Assert.Equal("-1.5s", corrected.texts["offset"]);
        Assert.Equal((int)CounterServiceClockSource.Network, corrected.codes["clockSource"]);

        Assert.Null(CounterServiceText.map(new CounterServiceEvent { kind = (int)CounterServiceEventKind.ZonePinned, by = "counter" }));
        Assert.Null(CounterServiceText.map(new CounterServiceEvent { kind = (int)CounterServiceEventKind.Memo }));
        Assert.Equal("+2m 05s", CounterServiceText.formatOffset(125_000));
    }

    [Fact]
    public void signedTicketsAreCheckedForSignatureKindAndExpiry()
    {
        string directory = Path.Combine(Path.GetTempPath(), "bv-tickets-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string previous = norveRio.wCommon.baseDirectory;
        try
        {
            using ECDsa central = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            File.WriteAllText(Path.Combine(directory, "central.pub"), Convert.ToBase64String(central.ExportSubjectPublicKeyInfo()));
            norveRio.wCommon.baseDirectory = directory;

            long now = RemoteSupport.nowMs();
            byte[] ticket(string kind, long expiresAtMs) => JsonSerializer.SerializeToUtf8Bytes(new
            {
                kind, nonce = Guid.NewGuid().ToString("N"), issuedAtMs = now - 1000, expiresAtMs,
                storeId = "s1", counterId = "c1", managerId = "m1", managerName = "Manager",
            });
            byte[] sign(byte[] body) => central.SignData(body, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

            byte[] body = ticket("remoteSupport", now + 60_000);
            Assert.Equal(RemoteSupportVerify.Ok, RemoteSupport.tryVerify(body, sign(body), now, out var accepted));
            Assert.Equal("m1", accepted!.managerId);

            // 한 바이트라도 바뀌면 서명이 맞지 않는다
            byte[] tampered = (byte[])body.Clone();
            tampered[^2] ^= 1;
            Assert.Equal(RemoteSupportVerify.BadSignature, RemoteSupport.tryVerify(tampered, sign(body), now, out _));

            // 원격 업데이트용 표는 원격 지원에 쓰일 수 없다
            byte[] update = ticket("counterUpdate", now + 60_000);
            Assert.Equal(RemoteSupportVerify.Invalid, RemoteSupport.tryVerify(update, sign(update), now, out _));
            Assert.Equal(RemoteSupportVerify.Ok, CounterUpdate.tryVerify(update, sign(update), now, out _));

            // 만료된 표는 표를 돌려주되 Expired
            byte[] old = ticket("counterLog", now - 1);
            Assert.Equal(RemoteSupportVerify.Expired, CounterLog.tryVerify(old, sign(old), now, out var expired));
            Assert.NotNull(expired);
        }
        finally
        {
            norveRio.wCommon.baseDirectory = previous;
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void mobileReportPeriodsResolveWithTheirBaselines()
    {
        var now = new DateTime(2026, 3, 15, 14, 30, 0, DateTimeKind.Local);

        var today = MobileSalesReport.resolve(MobileAppSalesPeriod.Today, 0, 0, now)!.Value;
        Assert.Equal(now.Date, today.start);
        Assert.Equal(now.AddDays(-1), today.baseEnd);

        var month = MobileSalesReport.resolve(MobileAppSalesPeriod.ThisMonth, 0, 0, now)!.Value;
        Assert.Equal(new DateTime(2026, 2, 1), month.baseStart);

        var custom = MobileSalesReport.resolve(MobileAppSalesPeriod.Custom, 20260301, 20260310, now)!.Value;
        Assert.Equal(new DateTime(2026, 3, 11), custom.end);
        Assert.Null(custom.baseStart);

        // 뒤집힌 기간, 없는 날짜, 오늘 뒤로 끝나는 기간은 받지 않는다
        Assert.Null(MobileSalesReport.resolve(MobileAppSalesPeriod.Custom, 20260310, 20260301, now));
        Assert.Null(MobileSalesReport.resolve(MobileAppSalesPeriod.Custom, 20260230, 20260301, now));
        Assert.Null(MobileSalesReport.resolve(MobileAppSalesPeriod.Custom, 20260301, 20260320, now));

        Assert.True(MobileRelay.isValidLogQuery((int)MobileAppLogKind.Refund, null, 0, null));
        Assert.False(MobileRelay.isValidLogQuery(99, null, 0, null));
        Assert.False(MobileRelay.isValidLogQuery((int)MobileAppLogKind.All, null, 0, "not-an-id"));
    }

    [Fact]
    public void excelExportWritesAWorkbookWithGroupedHeadersAndTypedCells()
    {
        var columns = new List<XlsxColumn>
        {
            new("Name", 20, XlsxKind.Text),
            new("Cash", 12, XlsxKind.Number, "Sales"),
            new("Card", 12, XlsxKind.Number, "Sales"),
            new("Margin", 10, XlsxKind.Percent),
        };
        using var stream = new MemoryStream();
        using (var writer = new XlsxWriter(stream, "Sales: March", columns, 1, true))
        {
            writer.writeRow(["Coffee", 25000L, 10000, 0.25], XlsxRowStyle.Normal);
            writer.writeRow(["Total", 25000L, 10000, null], XlsxRowStyle.Total);
            writer.complete();
            Assert.Equal(2, writer.rowCount);
        }

        using var zip = new ZipArchive(new MemoryStream(stream.ToArray()), ZipArchiveMode.Read);
        Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
        XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var workbook = XDocument.Load(zip.GetEntry("xl/workbook.xml")!.Open());
        Assert.Equal("Sales_ March", workbook.Descendants(ns + "sheet").Single().Attribute("name")!.Value);

        var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var rows = sheet.Descendants(ns + "row").ToList();
        Assert.Equal(4, rows.Count); // 그룹 머리줄 + 머리줄 + 두 줄
        Assert.Equal("Sales", rows[0].Elements(ns + "c").ElementAt(1).Value);
        var cells = rows[2].Elements(ns + "c").ToList();
        Assert.Equal("inlineStr", cells[0].Attribute("t")!.Value);
        Assert.Equal("25000", cells[1].Element(ns + "v")!.Value);
        Assert.Equal("0.25", cells[3].Element(ns + "v")!.Value);
        Assert.NotEqual(cells[1].Attribute("s")!.Value, rows[3].Elements(ns + "c").ElementAt(1).Attribute("s")!.Value);
        Assert.Contains(sheet.Descendants(ns + "mergeCell"), m => m.Attribute("ref")!.Value == "B1:C1");
        Assert.Equal("A2:D4", sheet.Descendants(ns + "autoFilter").Single().Attribute("ref")!.Value);
    }
}

/// <summary>지갑: 서명된 이동, 잔액 아래로는 가지 않는다 (MongoDB 대역 위에서).</summary>
[Collection("CounterDb")]
public sealed class WalletTests
{
    [Fact]
    public async Task walletMovesAreSignedAndNeverGoBelowTheBalance()
    {
        Models.ClientAccount account = await Models.ClientAccount.insert("walletuser", new string('a', 64), "Kim", "", "", "", "");

        WalletResult charged = await Wallet.chargeAsync(account._id!, PayMethod.Cash, 10000, "first");
        Assert.True(charged.isOk);
        Assert.Equal(10000, charged.mainAfter);

        // 잔액보다 큰 지출은 지갑을 건드리지 않는다
        WalletResult refused = await Wallet.applyAsync(account._id!, Models.LedgerType.ProductSale, PayMethod.Wallet, -15000, 0, null, null, null, null, false, null);
        Assert.Equal(WalletFailReason.Insufficient, refused.reason);

        WalletResult spent = await Wallet.applyAsync(account._id!, Models.LedgerType.ProductSale, PayMethod.Wallet, -4000, 0, null, null, null, null, false, null);
        Assert.Equal(6000, spent.mainAfter);

        Models.ClientAccount stored = await Models.ClientAccount.getById(account._id!);
        Assert.Equal(6000, stored.walletMain);
        Assert.True(Wallet.verifyWallet(stored));
        Models.Ledger row = await Models.Ledger.getById(spent.ledgerId!);
        Assert.Equal(-4000, row.mainDelta);
        Assert.True(Wallet.verifyLedger(row));

        // DB에서 손댄 지갑과 원장은 서명이 맞지 않는다
        stored.walletMain = 1_000_000;
        Assert.False(Wallet.verifyWallet(stored));
        row.mainDelta = -1;
        Assert.False(Wallet.verifyLedger(row));
    }
}
