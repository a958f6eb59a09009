/*
 * Models for a client state log screen. ClientLogItem is one row whose fields are set only at
 * initialization; its state, duration and combo texts are computed from those fields and localized
 * strings each time they are read. notifyAll raises PropertyChanged once, so bindings re-read
 * every computed text together. SessionSeatBreakdown groups amounts, game/minute combos and move
 * texts by seat, with seat keys compared ignoring case.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BelvoVex.Models;

namespace BelvoVex.Windows.StoreLog;

// 클라이언트 상태 로그 화면의 행 하나.
public class ClientLogItem : INotifyPropertyChanged {
    public int state { get; init; }
    public bool isUnlock { get; init; }

    /// <summary>
    /// Unlock rows read "in use" unless the state is StaffPending, which reads "pending"; all other
    /// rows use the state name from ClientLog.getStateName.
    /// </summary>
    public string stateText =>
        isUnlock ? (state != (int)Lanrenor.ClientState.StaffPending ? L.i["ClientLog_StateUnlockInUse"] : L.i["ClientLog_StateUnlockPending"]) : ClientLog.getStateName(state);

    public string enterText { get; init; } = "";
    public string endText { get; init; } = "";
    public string durationText => buildDurationText(durationSeconds);

    public long? durationSeconds { get; init; }
    public string seatText { get; init; } = "";
    public string loginId { get; init; } = "";
    public string amountText { get; init; } = "";
    public string moveText { get; init; } = "";
    public IReadOnlyList<(string, long)> combos { get; init; } = System.Array.Empty<(string, long)>();
    public string comboText => string.Join(", ", combos.Select(c => L.i.f("ClientLog_ComboMinutesFormat", c.Item1, c.Item2)));

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null property name tells listeners that every property may have changed.
    /// </summary>
    public void notifyAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    /// <summary>
    /// A null total means the session is ongoing, and negative totals count as zero; 3725 seconds
    /// gives 1 hour, 2 minutes, 5 seconds (3725/3600, 125/60, 5).
    /// </summary>
    private static string buildDurationText(long? total) {
        if (total is not { } t) return L.i["ClientLog_Ongoing"];
        if (t < 0) t = 0;
        if (t < 60) return L.i.f("ClientLog_DurationSecFormat", t);
        if (t < 3600) return L.i.f("ClientLog_DurationMinFormat", t / 60, t % 60);
        return L.i.f("ClientLog_DurationHourFormat", t / 3600, t % 3600 / 60, t % 60);
    }
}

// 세션 결과를 좌석별로 묶어 둔 것.
public class SessionSeatBreakdown {
    public readonly Dictionary<string, long> amountBySeat = new(System.StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, List<(string gameName, long minutes)>> comboBySeat = new(System.StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, string> moveBySeat = new(System.StringComparer.OrdinalIgnoreCase);
}
