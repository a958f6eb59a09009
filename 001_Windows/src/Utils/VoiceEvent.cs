using Lanrenor;

namespace BelvoVex.Utils;

/// <summary>
/// Values are stored as ints in the enabled-voice list, so keep their numbers. A new member also
/// needs entries in all, getKey and getNameKey.
/// </summary>
public enum VoiceEvent {
    /// <summary>* PC turning on</summary>
    PcStart = 1,
    /// <summary>* Seat moved</summary>
    SeatMove = 2,
    /// <summary>* you received a message</summary>
    Message = 3,
    /// <summary>* There's a new product order</summary>
    ProductOrder = 4,
    /// <summary>* Request for recharge</summary>
    ChargeRequest = 5,
    /// <summary>* combo request</summary>
    ComboRequest = 6,
}

public static class CounterVoice {
    /// <summary>* The largest seat number that can speak.</summary>
    public const int maxNumber = 500;
    /// <summary>* Seat number spoken for the preview.</summary>
    public const int previewNumber = 1;

    /// <summary>
    /// Keeps only the ids known in <see cref="VoiceEvent"/>, in the order of <see cref="all"/>. If nothing is given, returns all of them.
    /// </summary>
    public static int[] normalize(IEnumerable<int>? ids) {
        // Only null means every event. An empty list gives an empty array, and duplicate or
        // unknown ids drop out.
        if (ids is null) { return all.Select(i => (int)i).ToArray(); }
        HashSet<int> set = ids.ToHashSet();
        return all.Select(i => (int)i).Where(set.Contains).ToArray();
    }

    /// <summary>
    /// Unknown values map to an empty key.
    /// </summary>
    public static string getKey(VoiceEvent e) =>
        e switch {
            VoiceEvent.PcStart => "pc_start",
            VoiceEvent.SeatMove => "pc_move",
            VoiceEvent.Message => "message_received",
            VoiceEvent.ProductOrder => "order_placed",
            VoiceEvent.ChargeRequest => "recharge_request",
            VoiceEvent.ComboRequest => "combo_request",
            _ => "",
        };
    public static string getNameKey(VoiceEvent e) =>
        e switch {
            VoiceEvent.PcStart => "Voice_PcStart",
            VoiceEvent.SeatMove => "Voice_SeatMove",
            VoiceEvent.Message => "Voice_Message",
            VoiceEvent.ProductOrder => "Voice_ProductOrder",
            VoiceEvent.ChargeRequest => "Voice_ChargeRequest",
            VoiceEvent.ComboRequest => "Voice_ComboRequest",
            _ => "",
        };

    /// <summary>* Speaks the event with the seat number, if the event is turned on.</summary>
    public static void announce(VoiceEvent e, int seatNumber) {
        // Seats outside 1 to 500 stay silent before the settings are read.
        if (seatNumber < 1 || seatNumber > maxNumber) { return; }
        if (!Prirafen.getCounterVoices().Contains((int)e)) { return; }
        VoicePlayer.play(L.i.code, getKey(e), seatNumber);
    }
    /// <summary>* On Settings, plays the event in the given language code.</summary>
    public static bool preview(VoiceEvent e, string code) => VoicePlayer.preview(code, getKey(e), previewNumber);

    /// <summary>All known events.</summary>
    public static readonly VoiceEvent[] all =
        [VoiceEvent.PcStart, VoiceEvent.SeatMove, VoiceEvent.Message, VoiceEvent.ProductOrder, VoiceEvent.ChargeRequest, VoiceEvent.ComboRequest];
}
