using BelvoVex.Models;
using Lanrenor;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>
/// Asks the counter service for its status every <see cref="_pollMs"/>, keeps the last answer in <see cref="latest"/>
/// and writes the service's new events into the system log (once each: the largest seq already logged for the
/// service's guardId is read back from the system log).
/// </summary>
public static class CounterServiceJob {
    /// <summary>The interval between polls (ms).</summary>
    const int _pollMs = 60_000;

    static CancellationTokenSource? _cts;
    static Task? _loop;
    static readonly SemaphoreSlim _pollGate = new(1, 1);
    static string? _guardId;
    static long _lastSeq = -1;
    static CounterServiceLink.Availability? _lastAvailability;

    /// <summary>The last answer of the service. <c>null</c> before the first poll.</summary>
    public static CounterServiceLink.Reply? latest { get; private set; }

    public static void start() {
        if (_loop is { IsCompleted: false }) { return; }
        _cts = new CancellationTokenSource();
        CancellationToken token = _cts.Token;
        _loop = Task.Run(() => loop(token));
        wLogger.log("[CounterService] Started watching the counter service.");
    }

    public static void stop() {
        _cts?.Cancel();
        _cts = null;
        _loop = null;
    }

    static async Task loop(CancellationToken token) {
        try {
            while (!token.IsCancellationRequested) {
                await pollNowAsync();
                await Task.Delay(_pollMs, token);
            }
        } catch (OperationCanceledException) {
        } catch (Exception e) {
            wLogger.log(e, "[CounterService] The watch loop stopped by an error.");
        }
    }

    /// <summary>Asks the service right away (after a change made through it).</summary>
    public static async Task pollNowAsync() {
        await _pollGate.WaitAsync();
        try {
            CounterServiceLink.Reply reply = await CounterServiceLink.statusAsync(Math.Max(_lastSeq, 0), ensure: false);
            latest = reply;
            onAvailability(reply.availability);
            if (reply.response != null) { await recordEventsAsync(reply.response); }
        } catch (Exception e) {
            wLogger.log(e, "[CounterService] Failed to poll the counter service.");
        } finally {
            _pollGate.Release();
        }
    }

    /// <summary>Logs the service becoming unusable once per change of the reason.</summary>
    static void onAvailability(CounterServiceLink.Availability availability) {
        if (_lastAvailability == availability) { return; }
        bool wasOk = _lastAvailability is null or CounterServiceLink.Availability.Ok;
        _lastAvailability = availability;
        if (availability == CounterServiceLink.Availability.Ok) {
            if (!wasOk) { wLogger.log("[CounterService] The counter service answers again."); }
            return;
        }
        wLogger.log($"[CounterService] The counter service can't be used. ({availability})");
        if (Global.isDbReady) {
            SystemLog.write(SystemLogAction.CounterServiceUnavailable,
                codes: new Dictionary<string, int> { ["guardReason"] = (int)availability });
        }
    }

    static async Task recordEventsAsync(CounterServiceResponse response) {
        if (!Global.isDbReady || string.IsNullOrEmpty(response.guardId)) { return; }
        if (!string.Equals(response.guardId, _guardId, StringComparison.Ordinal) || _lastSeq < 0) {
            // * Another installation numbers its events anew; what is logged already is read back.
            _lastSeq = await SystemLog.getLastCounterServiceSeq(response.guardId);
            _guardId = response.guardId;
        }

        foreach (CounterServiceEvent item in (response.events ?? []).Where(e => e.seq > _lastSeq).OrderBy(e => e.seq)) {
            _lastSeq = item.seq;
            CounterServiceText.Mapped? mapped = CounterServiceText.map(item);
            if (mapped == null) { continue; }
            var texts = new Dictionary<string, string>(mapped.texts) { ["guardId"] = response.guardId };
            SystemLog.write(mapped.action, texts: texts,
                numbers: new Dictionary<string, long> { ["seq"] = item.seq },
                codes: mapped.codes.Count > 0 ? mapped.codes : null,
                recordDate: item.atMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(item.atMs).UtcDateTime : null);
        }
    }
}
