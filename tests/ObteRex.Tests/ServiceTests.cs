using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Lanrenor;
using ObteRex;

namespace ObteRex.Tests;

public class ServiceTests
{
    [Fact]
    public void EventStore_gives_events_after_a_seq_and_drops_old_and_surplus_ones()
    {
        var first = EventStore.add(new CounterServiceEvent { kind = (int)CounterServiceEventKind.ClockChanged, offsetMs = 1 });
        var second = EventStore.add(new CounterServiceEvent { kind = (int)CounterServiceEventKind.ClockChanged, offsetMs = 2 });
        var old = EventStore.add(new CounterServiceEvent
        {
            kind = (int)CounterServiceEventKind.ClockChanged, atMs = CounterServiceProtocol.nowMs() - 8L * 24 * 3600 * 1000,
        });

        Assert.Equal(first + 1, second);
        Assert.Equal([second], EventStore.since(first).Select(e => e.seq));   // the 8-day-old one is gone

        for (var i = 0; i < 205; i++)
        {
            EventStore.add(new CounterServiceEvent { kind = (int)CounterServiceEventKind.ClockChanged });
        }

        var kept = EventStore.since(0);
        Assert.Equal(200, kept.Count);
        Assert.True(kept[0].seq > second);
        Assert.Equal(kept.Select(e => e.seq).Order(), kept.Select(e => e.seq));
    }

    private static TimeSources.Reading reading(string provider, long offsetMs, long toleranceMs = 500)
    {
        return new TimeSources.Reading { provider = provider, offsetMs = offsetMs, toleranceMs = toleranceMs };
    }

    [Fact]
    public void The_clock_follows_only_what_two_operators_agree_on()
    {
        Assert.Equal((false, 0), (TimeSources.consensus([]).isAgreed, TimeSources.consensus([]).readingCount));

        // One operator over two protocols is still one voice.
        var alone = TimeSources.consensus([reading("google", 90_000), reading("google", 90_100)]);
        Assert.False(alone.isAgreed);
        Assert.Equal(2, alone.readingCount);

        // Three operators agree, one is far off: the agreed set wins and its median is taken.
        var agreed = TimeSources.consensus([
            reading("google", 120_000), reading("cloudflare", 120_400), reading("microsoft", 119_800), reading("apple", -5_000),
        ]);
        Assert.True(agreed.isAgreed);
        Assert.Equal(120_000, agreed.offsetMs);
        Assert.Equal("cloudflare+google+microsoft", agreed.provider);

        Assert.Equal("-01:02:03", ClockGuard.formatOffset(-(3600_000 + 2 * 60_000 + 3_000)));
    }

    [Fact]
    public void Args_reads_values_and_flags_and_names_what_is_missing()
    {
        var args = new Args(["--tz", "Korea Standard Time", "--force", "--counter-dir", @"C:\Lanrenor", "stray", "--port", "x"]);

        Assert.Equal("Korea Standard Time", args.require("tz"));
        Assert.Equal(@"C:\Lanrenor", args.get("COUNTER-DIR"));
        Assert.True(args.has("force"));
        Assert.Equal("", args.get("force"));
        Assert.Equal(7, args.getIntOr("port", 7));
        Assert.Equal("--pid is required.", Assert.Throws<ArgumentException>(() => args.require("pid")).Message);
    }

    [Fact]
    public void A_remote_support_ticket_is_checked_against_central_pub_in_the_counter_folder()
    {
        using var central = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var device = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var counterDir = Directory.CreateTempSubdirectory("obterex-counter").FullName;
        var readTicket = typeof(RustDeskGuard).GetMethod("readTicket", BindingFlags.NonPublic | BindingFlags.Static)!;
        RemoteSupportError check(ECDsa signer)
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                kind = "remoteSupport", nonce = CounterServiceProtocol.newNonce(), expiresAtMs = CounterServiceProtocol.nowMs() + 60_000,
                counterId = "counter-1", managerId = "manager-1", sealKey = Convert.ToBase64String(device.ExportSubjectPublicKeyInfo()),
            });
            var request = new CounterServiceRequest
            {
                remoteSupportTicket = Convert.ToBase64String(body),
                remoteSupportSignature = Convert.ToBase64String(signer.SignData(body, HashAlgorithmName.SHA256)),
            };
            return (RemoteSupportError)readTicket.Invoke(null, [request, counterDir, null])!;
        }

        Assert.Equal(RemoteSupportError.Rejected, check(central));   // no central.pub yet
        File.WriteAllText(Path.Combine(counterDir, "central.pub"), Convert.ToBase64String(central.ExportSubjectPublicKeyInfo()));
        Assert.Equal(RemoteSupportError.Rejected, check(other));
        Assert.Equal(RemoteSupportError.None, check(central));
        Directory.Delete(counterDir, true);
    }
}
