using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using norveRio;

namespace ObteRex;

// This file measures the offset of this machine's clock by asking independent time sources over HTTPS and NTP.
//
// Answering nothing is the expected case, not a fault: a network that blocks outbound time is common and the others answer, so every
// error here is contained where it happens, logged, and removed from the count.
internal static class TimeSources
{
    /// <summary>
    /// offsetMs is the source's clock minus this machine's clock. toleranceMs is the error it may
    /// carry either way.
    /// </summary>
    public sealed class Reading
    {
        public string provider = "";
        public string source = "";
        public long offsetMs;
        public long toleranceMs;
    }

    /// <summary>
    /// When isAgreed is false there is no verdict: offsetMs stays 0 and provider stays empty.
    /// </summary>
    public sealed class Result
    {
        public bool isAgreed;
        public long offsetMs;
        public int readingCount;
        public string provider = "";
    }

    private const int _timeoutMs = 3000;
    private const long _ntpEpochOffsetSeconds = 2_208_988_800; // 1900-01-01 to 1970-01-01.

    // Both HTTP and NTP, several operators each, so one company's route, not a protocol's, is what must agree.
    private static readonly (string provider, string url)[] _https = [
        ("google", "https://www.google.com/generate_204"),
        ("cloudflare", "https://www.cloudflare.com/cdn-cgi/trace"),
        ("microsoft", "https://www.microsoft.com/robots.txt"),
        ("apple", "https://www.apple.com/library/test/success.html"),
    ];

    private static readonly (string provider, string host)[] _ntp = [
        ("google", "time.google.com"),
        ("cloudflare", "time.cloudflare.com"),
        ("microsoft", "time.windows.com"),
        ("pool", "vn.pool.ntp.org"),
    ];

    // No legitimate answer predates 2026, and a source that gives one is not sane.
    private static readonly long _sanityFloorMs = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    private static readonly HttpClient _http = new(new SocketsHttpHandler {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromMilliseconds(_timeoutMs),
        PooledConnectionLifetime = TimeSpan.FromMinutes(1),
        UseCookies = false,
    }) {
        Timeout = TimeSpan.FromMilliseconds(_timeoutMs),
    };

    /// <summary>
    /// All eight sources are asked at once, so the check takes about one timeout (3000 ms) rather
    /// than eight. Cancellation through the token propagates, and any other failure only drops that
    /// source.
    /// </summary>
    public static async Task<Result> checkAsync(CancellationToken token)
    {
        var tasks = new List<Task<Reading?>>();

        foreach ((string provider, string url) in _https) {
            tasks.Add(readHttpsAsync(provider, url, token));
        }

        foreach ((string provider, string host) in _ntp) {
            tasks.Add(readNtpAsync(provider, host, token));
        }

        Reading?[] done = await Task.WhenAll(tasks);

        return consensus(done.Where(r => r != null).Select(r => r!).ToList());
    }

    // The agreed offset is the one whose consistent set covers the most distinct operators; a bare number is not trusted, and two
    // readings that agree only with each other carry no more than one.
    public static Result consensus(List<Reading> readings)
    {
        var result = new Result { readingCount = readings.Count };

        if (readings.Count == 0) {
            return result;
        }

        List<Reading>? best = null;
        int bestProviders = 0;

        foreach (Reading anchor in readings) {
            var set = readings
                .Where(r => Math.Abs(r.offsetMs - anchor.offsetMs) <= r.toleranceMs + anchor.toleranceMs)
                .ToList();

            int providers = set.Select(r => r.provider).Distinct().Count();

            if (providers <= bestProviders) {
                if (providers != bestProviders || best == null) {
                    continue;
                }

                if (set.Sum(r => r.toleranceMs) >= best.Sum(r => r.toleranceMs)) {
                    continue; // the narrower agreement stands.
                }
            }

            best = set;
            bestProviders = providers;
        }

        if (best == null || bestProviders < 2) {
            return result; // a lone reading agrees with nothing and must not be mistaken for a verdict.
        }

        var ordered = best.OrderBy(r => r.offsetMs).ToList();

        result.isAgreed = true;
        // This is the median of the agreed set. With an even count the upper middle is taken:
        // offsets 10, 20, 30, 40 give 30.
        result.offsetMs = ordered[ordered.Count / 2].offsetMs;
        // Sorted and deduplicated, e.g. "cloudflare+google".
        result.provider = string.Join("+", best.Select(r => r.provider).Distinct().OrderBy(p => p));

        return result;
    }

    /// <summary>
    /// HEAD with headers-only completion keeps the measurement to one round trip. With redirects
    /// off, the Date comes from the listed host itself.
    /// </summary>
    private static async Task<Reading?> readHttpsAsync(string provider, string url, CancellationToken token)
    {
        try {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);

            long sentMs = Lanrenor.CounterServiceProtocol.nowMs();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);

            long roundtripMs = stopwatch.ElapsedMilliseconds;

            if (response.Headers.Date is not DateTimeOffset date) {
                return null;
            }

            // The server's Date has one-second resolution and says when the answer left, not when it is read: it is placed at the
            // midpoint of what this machine can vouch for, and the error it can carry is stated with it.
            long serverMs = date.ToUnixTimeMilliseconds() + 500;

            if (serverMs < _sanityFloorMs) {
                return null;
            }

            // Sent at 1000 with a 200 ms round trip and a server time of 1600 after the +500 gives
            // an offset of 1600 − 1100 = 500 and a tolerance of 600.
            long midpointMs = serverMs - (sentMs + roundtripMs / 2);
            long toleranceMs = roundtripMs / 2 + 500;

            return new Reading { provider = provider, source = url, offsetMs = midpointMs, toleranceMs = toleranceMs };
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            throw;
        } catch (Exception ex) {
            wLogger.log($"[Clock] {url} did not answer. ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    private static async Task<Reading?> readNtpAsync(string provider, string host, CancellationToken token)
    {
        try {
            // One 3000 ms budget covers the lookup, the send and the receive together.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(_timeoutMs);

            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, timeout.Token);

            if (addresses.Length == 0) {
                return null;
            }

            using var udp = new UdpClient(AddressFamily.InterNetwork);
            // Only the first IPv4 address is tried.
            udp.Connect(new IPEndPoint(addresses[0], 123));

            var request = new byte[48];
            request[0] = 0b00_100_011; // no leap warning, version 4, client.

            long sentMs = Lanrenor.CounterServiceProtocol.nowMs();
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // The transmit timestamp goes out now and not at the last instant, and the reply is read against this stopwatch rather than
            // against the number that was sent: a delay between the two is time that the path of the answer did not take, and counting
            // it as delay is what places the answer later than it really was.
            writeNtpTimestamp(request.AsSpan(40), sentMs);

            await udp.SendAsync(request, timeout.Token);

            UdpReceiveResult reply = await udp.ReceiveAsync(timeout.Token);
            // Taken from sentMs plus the stopwatch, so a wall-clock step during the wait does not
            // move it.
            long receivedMs = sentMs + (long)stopwatch.ElapsedMilliseconds;

            byte[] answer = reply.Buffer;

            if (answer.Length < 48) {
                return null;
            }

            int mode = answer[0] & 0b_111;
            // Mode 4 is a server reply. Leap 3 marks a server that is not synchronized.
            int leap = answer[0] >> 6;
            int stratum = answer[1];

            // Stratum zero is the kiss of death packet, and a stratum above fifteen is meaningless: both carry an origin timestamp
            // that proves nothing, which is what makes a forged packet able to look like an answer.
            if (mode != 4 || leap == 3 || stratum == 0 || stratum > 15) {
                return null;
            }

            if (!answer.AsSpan(24, 8).SequenceEqual(request.AsSpan(40, 8))) { // the reply must echo the request's transmit timestamp as its origin.
                return null;
            }

            long serverMs = readNtpTimestamp(answer.AsSpan(32));
            long transmitMs = readNtpTimestamp(answer.AsSpan(40));

            if (transmitMs < _sanityFloorMs) {
                return null;
            }

            // The documented NTP offset formula over one round trip, reported with the error it may carry rather than without: it is
            // correct only if the path it did not measure is symmetric, and the same reading is then later than it really was by half
            // of that path's asymmetry.
            long offsetMs = ((serverMs - sentMs) + (transmitMs - receivedMs)) / 2;
            // The delay leaves out the server's own processing time. It is clamped at zero because
            // millisecond rounding can make it negative. Example: sent 0, server receive 1100,
            // server transmit 1105, received 60 gives an offset of (1100 + 1045) / 2 = 1072 and a
            // delay of 55, so a tolerance of 27 + 50 = 77.
            long delayMs = Math.Max(0, (receivedMs - sentMs) - (transmitMs - serverMs));

            return new Reading { provider = provider, source = $"ntp://{host}", offsetMs = offsetMs, toleranceMs = delayMs / 2 + 50 };
        } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            throw;
        } catch (Exception ex) {
            wLogger.log($"[Clock] ntp://{host} did not answer. ({ex.GetType().Name}: {ex.Message})");
            return null;
        }
    }

    /// <summary>
    /// NTP counts seconds from 1900 plus a 32-bit binary fraction. A fraction of 2^31 becomes 500
    /// ms, truncated to whole milliseconds.
    /// </summary>
    private static long readNtpTimestamp(ReadOnlySpan<byte> span)
    {
        uint seconds = BinaryPrimitives.ReadUInt32BigEndian(span);
        uint fraction = BinaryPrimitives.ReadUInt32BigEndian(span[4..]);

        return ((long)seconds - _ntpEpochOffsetSeconds) * 1000 + (long)(fraction * 1000.0 / (1L << 32));
    }

    private static void writeNtpTimestamp(Span<byte> span, long unixMs)
    {
        uint seconds = (uint)((unixMs / 1000) + _ntpEpochOffsetSeconds);
        uint fraction = (uint)((unixMs % 1000) * (1L << 32) / 1000.0);

        BinaryPrimitives.WriteUInt32BigEndian(span, seconds);
        BinaryPrimitives.WriteUInt32BigEndian(span[4..], fraction);
    }
}
