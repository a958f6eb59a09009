/*
 * Keeps two time-zone protections closed. It removes SeTimeZonePrivilege from Users through the
 * LSA policy API, and it sets the tzautoupdate service's Start value to 4 and stops the service if
 * it is running. Config flags record which of these changes this code made and the original Start
 * value, so restore undoes only those changes. When a protection is found open again after its
 * flag is set, recordRepair records an event, throttled per item. ensure and restore run under one
 * lock, and the two public properties report the last observed state.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Lanrenor;
using Microsoft.Win32;
using norveRio;

namespace ObteRex;

/// <summary>
/// Users가 갖는 시간대 변경 권한과 자동 시간대를 막는다(이전 판에서 넘어온 것까지).
/// 막아 둔 것이 다시 열리면 다시 막고 이벤트로 남긴다.
/// </summary>
internal static class RightsGuard
{
    private const string _privilege = "SeTimeZonePrivilege";
    private const string _autoUpdateService = "tzautoupdate";
    private const string _autoUpdatePath = @"SYSTEM\CurrentControlSet\Services\tzautoupdate";
    private const int _autoUpdateDisabled = 4;

    /// <summary>이 시간 안에 같은 항목을 다시 막으면 이벤트를 더 남기지 않고 일지에만 적는다.</summary>
    private const long _repairQuietMs = 24L * 3600000;
    /// <summary>
    /// Built once in binary form, as the Native LSA calls take it.
    /// </summary>
    private static readonly byte[] _usersSid = toBytes(new SecurityIdentifier("S-1-5-32-545"));
    private static readonly object _lock = new();
    /// <summary>
    /// Maps an item id to the time of its last recorded event. It is kept in memory only, so after
    /// a restart the first repair of each item records an event again.
    /// </summary>
    private static readonly Dictionary<int, long> _lastRepairMs = new();

    /// <summary>Users가 시간대를 바꿀 수 있으면 true.</summary>
    public static bool usersCanChangeZone { get; private set; }

    /// <summary>자동 시간대 서비스가 켜져 있으면 true.</summary>
    public static bool autoTimeZoneOn { get; private set; }

    /// <summary>
    /// Users의 시간대 변경 권한과 자동 시간대가 열려 있으면 다시 막는다.
    /// </summary>
    public static void ensure()
    {
        lock (_lock)
        {
            // Each step has its own try, so a failure in one still lets the other run.
            try
            {
                ensurePrivilegeRemoved();
            }
            catch (Exception exception)
            {
                wLogger.log(exception, "[Rights] Failed to check the time zone privilege.");
            }

            try
            {
                ensureAutoTimeZoneOff();
            }
            catch (Exception exception)
            {
                wLogger.log(exception, "[Rights] Failed to check the automatic time zone.");
            }
        }
    }

    /// <summary>
    /// 서비스를 지울 때 권한·자동 시간대를 되돌린다. 원래 값을 모르면 되돌리지 않는다.
    /// </summary>
    public static void restore()
    {
        lock (_lock)
        {
            // The privilege is given back only if this code removed it; otherwise nothing changes.
            if (Config.removedUsersTzPrivilege)
            {
                var policy = openPolicy();
                if (policy != IntPtr.Zero)
                {
                    try
                    {
                        if (changeRight(policy, add: true))
                        {
                            wLogger.log("[Rights] Gave the time zone privilege back to Users.");
                        }
                    }
                    finally
                    {
                        Native.LsaClose(policy);
                    }
                }
            }

            var original = Config.origTzAutoUpdateStart;
            // Start is written back only if the original was recorded and this code did the
            // disabling; for example, an original 3 is restored as 3. If the original is unknown,
            // the service stays disabled.
            if (original != null && Config.autoTzDisabledByUs)
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(_autoUpdatePath, writable: true);
                    if (key != null)
                    {
                        key.SetValue("Start", original.Value, RegistryValueKind.DWord);
                        wLogger.log($"[Rights] Restored the automatic time zone service. (Start={original.Value})");
                    }
                }
                catch (Exception exception)
                {
                    wLogger.log(exception, "[Rights] Failed to restore the automatic time zone service.");
                }
            }
        }
    }

    /// <summary>변경 전 자동 시간대 상태를 한 번만 기억한다.</summary>
    public static void rememberOriginal()
    {
        // Once a value is stored it is never overwritten, so later calls keep the state from
        // before any change.
        if (Config.origTzAutoUpdateStart != null)
        {
            return;
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(_autoUpdatePath, writable: false);
            // Only a value read back as int is remembered. A missing key or value leaves it null,
            // so restore later skips the service.
            if (key?.GetValue("Start") is int start)
            {
                Config.origTzAutoUpdateStart = start;
            }
        }
        catch (Exception exception)
        {
            wLogger.log(exception, "[Rights] Failed to read the automatic time zone service.");
        }
    }

    /// <summary>
    /// Users 그룹에 시간대 변경 권한이 남아 있으면 뺀다.
    /// 처음 뺀 것은 서비스를 지울 때 되돌릴 수 있게 표시한다.
    /// </summary>
    private static void ensurePrivilegeRemoved()
    {
        var policy = openPolicy();
        if (policy == IntPtr.Zero)
        {
            return;
        }

        try
        {
            var has = hasRight(policy);
            // On a read failure the property keeps its last value.
            if (has == null)
            {
                return;
            }

            if (has == false)
            {
                usersCanChangeZone = false;
                return;
            }

            // If removal fails, Users still hold the right and the property says so.
            if (!changeRight(policy, add: false))
            {
                usersCanChangeZone = true;
                return;
            }

            usersCanChangeZone = false;
            // A flag that is already set means this code removed the right before and it was
            // granted again, which counts as a repair.
            if (Config.removedUsersTzPrivilege)
            {
                recordRepair((int)Lanrenor.CounterServiceEventItem.TimeZonePrivilege);
            }
            else
            {
                Config.removedUsersTzPrivilege = true;
                wLogger.log("[Rights] Removed the time zone privilege from Users. It takes effect at the next sign-in.");
            }
        }
        finally
        {
            Native.LsaClose(policy);
        }
    }

    private static IntPtr openPolicy()
    {
        var attributes = new Native.LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf<Native.LSA_OBJECT_ATTRIBUTES>() };
        // POLICY_LOOKUP_NAMES | POLICY_CREATE_ACCOUNT
        var status = Native.LsaOpenPolicy(IntPtr.Zero, ref attributes, 0x800 | 0x10, out var policy);
        // Returns IntPtr.Zero on failure, which callers take as a reason to skip. A non-zero
        // handle must be closed by the caller with LsaClose.
        if (status != 0)
        {
            wLogger.log($"[Rights] Failed to open the local security policy. (error={Native.LsaNtStatusToWinError(status)})");
            return IntPtr.Zero;
        }

        return policy;
    }

    /// <summary>Users에 권한이 있으면 true, 없으면 false, 읽지 못하면 null.</summary>
    private static bool? hasRight(IntPtr policy)
    {
        var status = Native.LsaEnumerateAccountRights(policy, _usersSid, out var buffer, out var count);
        // STATUS_OBJECT_NAME_NOT_FOUND
        if (status == 0xC0000034)
        {
            return false;
        }

        if (status != 0)
        {
            wLogger.log($"[Rights] Failed to read the rights of Users. (error={Native.LsaNtStatusToWinError(status)})");
            return null;
        }

        try
        {
            var stride = Marshal.SizeOf<Native.LSA_UNICODE_STRING>();
            for (var i = 0; i < count; i++)
            {
                var entry = Marshal.PtrToStructure<Native.LSA_UNICODE_STRING>(buffer + i * stride);
                // Length is in bytes, so halving it gives characters, and reading exactly that
                // many avoids relying on a terminator.
                var name = Marshal.PtrToStringUni(entry.Buffer, entry.Length / 2);
                if (string.Equals(name, _privilege, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
        finally
        {
            Native.LsaFreeMemory(buffer);
        }
    }

    private static bool changeRight(IntPtr policy, bool add)
    {
        var nameBuffer = Marshal.StringToHGlobalUni(_privilege);
        try
        {
            var list = new[]
            {
                new Native.LSA_UNICODE_STRING
                {
                    // Length counts bytes without the terminator and MaximumLength includes it, so
                    // the 19 characters give 38 and 40. StringToHGlobalUni supplies the
                    // terminating null.
                    Buffer = nameBuffer,
                    Length = (ushort)(_privilege.Length * 2),
                    MaximumLength = (ushort)((_privilege.Length + 1) * 2),
                },
            };
            // AllRights is false, so only this one privilege is removed and the other rights of
            // Users stay.
            var status = add
                ? Native.LsaAddAccountRights(policy, _usersSid, list, 1)
                : Native.LsaRemoveAccountRights(policy, _usersSid, false, list, 1);
            // Removing a right that is already absent counts as success.
            if (status == 0 || (!add && status == 0xC0000034))
            {
                return true;
            }

            wLogger.log($"[Rights] Failed to {(add ? "add" : "remove")} the time zone privilege. (error={Native.LsaNtStatusToWinError(status)})");
            return false;
        }
        finally
        {
            Marshal.FreeHGlobal(nameBuffer);
        }
    }

    private static byte[] toBytes(SecurityIdentifier sid)
    {
        var bytes = new byte[sid.BinaryLength];
        sid.GetBinaryForm(bytes, 0);
        return bytes;
    }

    private static void ensureAutoTimeZoneOff()
    {
        using var key = Registry.LocalMachine.OpenSubKey(_autoUpdatePath, writable: true);
        // A missing service key is treated as the automatic time zone being off.
        if (key == null)
        {
            autoTimeZoneOn = false;
            return;
        }

        var oldStart = key.GetValue("Start") as int?;
        // Already disabled, but a copy that is still running is stopped anyway.
        if (oldStart == _autoUpdateDisabled)
        {
            autoTimeZoneOn = false;
            stopAutoUpdateIfRunning();
            return;
        }

        // The original is captured only once and only when Start was read as an int.
        if (Config.origTzAutoUpdateStart == null && oldStart != null)
        {
            Config.origTzAutoUpdateStart = oldStart;
        }

        key.SetValue("Start", _autoUpdateDisabled, RegistryValueKind.DWord);
        stopAutoUpdateIfRunning();
        autoTimeZoneOn = false;

        if (Config.autoTzDisabledByUs)
        {
            // 우리가 막은 값이 다시 켜진 경우다.
            recordRepair((int)Lanrenor.CounterServiceEventItem.AutoTimeZone);
            return;
        }

        // From here on, a re-enabled Start counts as a repair rather than a first change.
        Config.autoTzDisabledByUs = true;
        wLogger.log($"[Rights] Turned off the automatic time zone. (Start {oldStart} -> {_autoUpdateDisabled})");
    }

    /// <summary>
    /// 시작 유형을 바꿔도 이미 실행 중인 서비스는 멈추지 않으므로, 실행 중이면 멈춘다.
    /// </summary>
    private static void stopAutoUpdateIfRunning()
    {
        try
        {
            if (wService.getState(_autoUpdateService) == wService.ServiceState.Running)
            {
                // A non-zero return is logged, not thrown, so ensure carries on.
                var error = wService.stop(_autoUpdateService, true);
                if (error != 0)
                {
                    wLogger.log($"[Rights] Failed to stop the automatic time zone service. (error={error})");
                }
            }
        }
        catch (Exception exception)
        {
            wLogger.log(exception, "[Rights] Failed to stop the automatic time zone service.");
        }
    }

    /// <summary>
    /// 막아 둔 것이 다시 열린 것을 이벤트로 기록한다. 일정 시간 안의 반복은 일지에만 남긴다.
    /// </summary>
    private static void recordRepair(int item)
    {
        // Called only from inside ensure, so _lock already guards _lastRepairMs.
        var now = CounterServiceProtocol.nowMs();
        // The quiet period counts from the last recorded event, not the last repair. Repairs at 0
        // h, 1 h and 23 h give one event, and a repair at 25 h gives a second.
        if (_lastRepairMs.TryGetValue(item, out var last) && now - last < _repairQuietMs)
        {
            wLogger.log($"[Rights] Closed a reopened protection again. (item={item})");
            return;
        }

        _lastRepairMs[item] = now;
        EventStore.add(new CounterServiceEvent { kind = (int)CounterServiceEventKind.AutoGuardRepaired, item = item });
    }
}
