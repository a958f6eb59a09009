using System;
using System.Diagnostics;
using System.Threading;
using Lanrenor;
using Microsoft.Win32;
using norveRio;

namespace ObteRex;

/// <summary>
/// Windows 시간대를 Config.timeZoneId 로 고정해 둔다. 바뀌면 되돌리고 이벤트로 남긴다.
/// 고정한 시간대가 없으면 보고만 한다.
/// </summary>
internal static class ZoneGuard
{
    private const string _zoneKeyPath = @"SYSTEM\CurrentControlSet\Control\TimeZoneInformation";
    private const int _checkIntervalMs = 60000;
    private const int _applyTimeoutMs = 15000;
    private static readonly object _lock = new();

    public readonly record struct State(string currentId, bool dstDisabled, bool isOk);

    /// <summary>
    /// 지금 시간대를 읽는다. 고정한 시간대와 같고 일광 절약 시간 자동 조정이 꺼져 있지 않으면 isOk.
    /// </summary>
    public static State read(string? zoneId)
    {
        if (Native.GetDynamicTimeZoneInformation(out var info) == Native.TIME_ZONE_ID_INVALID)
        {
            return new State(TimeZoneInfo.Local.Id, false, false);
        }

        var currentId = info.TimeZoneKeyName ?? "";
        var isOk = !string.IsNullOrEmpty(zoneId)
                   && string.Equals(currentId, zoneId, StringComparison.OrdinalIgnoreCase)
                   && !info.DynamicDaylightTimeDisabled;
        return new State(currentId, info.DynamicDaylightTimeDisabled, isOk);
    }

    public static bool isValidZone(string? zoneId)
    {
        return !string.IsNullOrWhiteSpace(zoneId) && TimeZoneInfo.TryFindSystemTimeZoneById(zoneId, out _);
    }

    /// <summary>
    /// 시간대 레지스트리가 바뀔 때마다, 그리고 1분마다 확인한다.
    /// </summary>
    public static void run(CancellationToken token)
    {
        using var changed = new AutoResetEvent(false);
        using var key = Registry.LocalMachine.OpenSubKey(_zoneKeyPath);
        var wakeHandles = new WaitHandle[] { changed, token.WaitHandle };
        var isWatching = key != null;

        checkAndFix("start");
        while (!token.IsCancellationRequested)
        {
            if (isWatching)
            {
                // 알림은 한 번 울리면 끝나므로 매번 다시 건다.
                var error = Native.RegNotifyChangeKeyValue(key!.Handle, false,
                    Native.REG_NOTIFY_CHANGE_LAST_SET | Native.REG_NOTIFY_THREAD_AGNOSTIC, changed.SafeWaitHandle, true);
                if (error != 0)
                {
                    wLogger.log($"[TimeZone] Failed to watch the time zone key. Checking every minute instead. (error={error})");
                    isWatching = false;
                }
            }

            var wake = WaitHandle.WaitAny(wakeHandles, _checkIntervalMs);
            if (token.IsCancellationRequested)
            {
                break;
            }

            try
            {
                checkAndFix(wake == 0 ? "changed" : "interval");
            }
            catch (Exception exception)
            {
                wLogger.log(exception, "[TimeZone] Failed to check the time zone.");
            }
        }
    }

    /// <summary>
    /// 고정한 시간대와 다르면 되돌리고 ZoneEnforced 이벤트를 남긴다.
    /// </summary>
    public static void checkAndFix(string moment)
    {
        lock (_lock)
        {
            // 고정값은 잠근 뒤에 읽는다. 먼저 읽으면 그사이 끝난 pin 을 옛 시간대로 되돌린다.
            var desired = Config.timeZoneId;
            if (!isValidZone(desired))
            {
                return;
            }

            var state = read(desired);
            if (state.isOk)
            {
                return;
            }

            wLogger.log($"[TimeZone] The time zone differs from the pinned one. Setting it back. (current={state.currentId}, dstDisabled={state.dstDisabled}, pinned={desired}, moment={moment})");
            if (!apply(desired!))
            {
                return;
            }

            EventStore.add(new CounterServiceEvent
            {
                kind = (int)CounterServiceEventKind.ZoneEnforced, before = state.currentId, after = desired,
            });
        }
    }

    /// <summary>
    /// 시간대를 고정하고 적용한다. 고정값이 바뀌었거나 적용이 필요했으면 ZonePinned 이벤트를 남기고 그 seq를 돌려준다.
    /// </summary>
    public static CounterServiceResult pin(string zoneId, string by, string? nonce, out long seq)
    {
        seq = 0;
        if (!isValidZone(zoneId))
        {
            return CounterServiceResult.InvalidZone;
        }

        lock (_lock)
        {
            var before = Config.timeZoneId;
            var state = read(zoneId);
            if (!state.isOk && !apply(zoneId))
            {
                return CounterServiceResult.ApplyFailed;
            }

            Config.timeZoneId = zoneId;
            if (!state.isOk || !string.Equals(before, zoneId, StringComparison.OrdinalIgnoreCase))
            {
                seq = EventStore.add(new CounterServiceEvent
                {
                    kind = (int)CounterServiceEventKind.ZonePinned, before = before, after = zoneId, by = by, nonce = nonce,
                });
            }

            wLogger.log($"[TimeZone] Pinned the time zone. ({before ?? "-"} -> {zoneId}, by={by})");
            return CounterServiceResult.Ok;
        }
    }

    /// <summary>
    /// tzutil로 시간대를 바꾼다(일광 절약 시간 자동 조정 켬). 바뀐 것을 다시 읽어 확인한다.
    /// </summary>
    private static bool apply(string zoneId)
    {
        try
        {
            var start = new ProcessStartInfo(System.IO.Path.Combine(Environment.SystemDirectory, "tzutil.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add("/s");
            start.ArgumentList.Add(zoneId);

            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(_applyTimeoutMs))
            {
                process.Kill();
                wLogger.log($"[TimeZone] tzutil did not finish in time. ({zoneId})");
                return false;
            }

            TimeZoneInfo.ClearCachedData();
            if (process.ExitCode != 0 || !read(zoneId).isOk)
            {
                wLogger.log($"[TimeZone] Failed to set the time zone. (zone={zoneId}, exit={process.ExitCode}, output={output.Result.Trim()}{error.Result.Trim()})");
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            wLogger.log(exception, $"[TimeZone] Failed to set the time zone. ({zoneId})");
            return false;
        }
    }
}
