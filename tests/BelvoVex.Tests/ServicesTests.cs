using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelvoVex.Utils;
using Lanrenor;

namespace BelvoVex.Tests;

/// <summary>BelvoVex 서비스: 카운터 서비스 파이프, 서명된 원격 요청, 다음 도메인으로 넘기는 HTTP 요청, 모바일 보고 기간, 좌석 PC 패킷 번호.</summary>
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
    public async Task httpRequestFallsBackToTheNextDomainWithTheCallersBody()
    {
        int closed = LanrenorDbSetup.Tests.MongodFixture.freePort(), open = LanrenorDbSetup.Tests.MongodFixture.freePort();
        using var listener = new System.Net.HttpListener();
        listener.Prefixes.Add($"http://localhost:{open}/");
        listener.Start();
        var serving = Task.Run(async () =>
        {
            var call = await listener.GetContextAsync();
            string body = await new StreamReader(call.Request.InputStream).ReadToEndAsync();
            call.Response.StatusCode = body == "a=1" ? 200 : 400;
            call.Response.Close();
        });

        // 첫 도메인은 닿지 않는다. 호출자가 준 본문(HttpContent)을 다음 도메인에 그대로 보낸다
        var domains = new norveRio.wDomainSet(false, [$"localhost:{closed}", $"localhost:{open}"]);
        var context = new norveRio.wHttpClientContext { requestContent = new System.Net.Http.StringContent("a=1"), requestTimeout = 10_000 };
        Assert.True(await norveRio.wHttpClient.request("http", domains, "/", status => status == System.Net.HttpStatusCode.OK, context));
        await serving;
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
}
