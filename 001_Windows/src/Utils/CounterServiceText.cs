using System.Globalization;
using BelvoVex.Models;
using Lanrenor;

namespace BelvoVex.Utils;

/// <summary>
/// The counter service's events as system log entries (action, texts, codes) and the names of their coded values.
/// </summary>
public static class CounterServiceText {
    /// <summary>A service event mapped to a system log entry.</summary>
    public sealed class Mapped {
        public SystemLogAction action { get; init; }
        public Dictionary<string, string> texts { get; init; } = [];
        public Dictionary<string, int> codes { get; init; } = [];
    }

    /// <summary>
    /// Maps an event to its system log entry. Null for the events the counter logs itself
    /// (a zone pinned from the counter) or that have no entry.
    /// </summary>
    public static Mapped? map(CounterServiceEvent item) {
        switch ((CounterServiceEventKind)item.kind) {
            case CounterServiceEventKind.ZoneEnforced:
                return new Mapped {
                    action = SystemLogAction.TimeZoneEnforced,
                    texts = textsOf(("before", item.before), ("after", item.after)),
                };
            case CounterServiceEventKind.ClockCorrected:
                return new Mapped {
                    action = SystemLogAction.ClockCorrected,
                    texts = textsOf(("offset", formatOffset(item.offsetMs)), ("provider", item.provider)),
                    codes = new() { ["clockSource"] = item.source },
                };
            case CounterServiceEventKind.ClockChanged:
                return new Mapped {
                    action = SystemLogAction.ClockChangeDetected,
                    texts = textsOf(("offset", formatOffset(item.offsetMs))),
                };
            case CounterServiceEventKind.AutoGuardRepaired:
                return new Mapped {
                    action = SystemLogAction.CounterServiceRepaired,
                    codes = new() { ["guardItem"] = item.item },
                };
            case CounterServiceEventKind.ServiceUpdated:
                return new Mapped {
                    action = SystemLogAction.CounterServiceUpdated,
                    texts = textsOf(("before", item.before), ("after", item.after)),
                    codes = new() { ["updateResult"] = item.result },
                };
            case CounterServiceEventKind.RustDeskRestored:
            case CounterServiceEventKind.RustDeskRestoreFailed:
                return new Mapped {
                    action = item.kind == (int)CounterServiceEventKind.RustDeskRestored
                        ? SystemLogAction.RustDeskRestored
                        : SystemLogAction.RustDeskRestoreFailed,
                    codes = new() { ["restoreReason"] = item.reason, ["rustDeskMode"] = item.mode },
                };
            case CounterServiceEventKind.ZonePinned:
                // * A pin from the counter is logged by the time zone panel with its seq.
                if (item.by == "counter") { return null; }
                return new Mapped {
                    action = SystemLogAction.TimeZoneEnforced,
                    texts = textsOf(("before", item.before), ("after", item.after)),
                };
            default:
                return null;
        }
    }

    static Dictionary<string, string> textsOf(params (string key, string? value)[] items) {
        var texts = new Dictionary<string, string>();
        foreach (var (key, value) in items) {
            if (!string.IsNullOrEmpty(value)) { texts[key] = value; }
        }
        return texts;
    }

    /// <summary>A clock offset as a signed duration: +1.25s, -3m 05s.</summary>
    public static string formatOffset(long offsetMs) {
        string sign = offsetMs < 0 ? "-" : "+";
        long abs = Math.Abs(offsetMs);
        if (abs < 60_000) {
            return sign + (abs / 1000.0).ToString("0.##", CultureInfo.InvariantCulture) + "s";
        }
        TimeSpan span = TimeSpan.FromMilliseconds(abs);
        return span.TotalHours >= 1
            ? $"{sign}{(int)span.TotalHours}h {span.Minutes:D2}m"
            : $"{sign}{span.Minutes}m {span.Seconds:D2}s";
    }

    /// <summary>The protection the service reopened (guardItem).</summary>
    public static string? getRepairItemName(int value) {
        return (CounterServiceEventItem)value switch {
            CounterServiceEventItem.TimeZonePrivilege => L.i["SysLogText_GuardItemTimeZonePrivilege"],
            CounterServiceEventItem.AutoTimeZone => L.i["SysLogText_GuardItemAutoTimeZone"],
            _ => null,
        };
    }

    /// <summary>Why the counter could not use the service (guardReason: a <see cref="CounterServiceLink.Availability"/>).</summary>
    public static string? getUnavailableReasonName(int value) {
        return (CounterServiceLink.Availability)value switch {
            CounterServiceLink.Availability.NotInstalled => L.i["SysTime_ServiceNotInstalled"],
            CounterServiceLink.Availability.Stopped => L.i["SysTime_ServiceStopped"],
            CounterServiceLink.Availability.Untrusted => L.i["SysTime_ServiceUntrusted"],
            CounterServiceLink.Availability.NoResponse => L.i["SysTime_ServiceNoResponse"],
            _ => null,
        };
    }

    public static string? getUpdateResultName(int value) {
        return (CounterServiceUpdateResult)value switch {
            CounterServiceUpdateResult.Updated => L.i["SysLogText_ServiceUpdated"],
            CounterServiceUpdateResult.RolledBack => L.i["SysLogText_ServiceRolledBack"],
            _ => null,
        };
    }

    public static string? getClockSourceName(int value) {
        return (CounterServiceClockSource)value switch {
            CounterServiceClockSource.Network => L.i["SysLogText_ClockSourceNetwork"],
            CounterServiceClockSource.Revert => L.i["SysLogText_ClockSourceRevert"],
            _ => null,
        };
    }
}
