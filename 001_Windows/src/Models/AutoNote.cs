using MongoDB.Bson.Serialization.Attributes;

namespace BelvoVex.Models;

// 자동 비고 코드 (AutoNoteItem.code). 문구는 L.i["AutoNote_" + 코드 이름], {0} = arg, {1} = arg2
public enum AutoNote
{
    SessionSeat,
    SessionMinutes,
    SessionUsedMinutes,
    SessionPaidMinutes,
    SeatRequest,
    SeatPurchase,
    SaleSeatLabel,
    OrderSeatLabel,
    OrderLines,
    OrderPaidAfterCancel,
    OrderStockFailed,
    OrderRefunded,
    ComboIncluded,
    ComboCancel,
    ComboExchange,
    ComboUnpaidTicket,
    TransferGuard,
    TransferRollback,
    FnetImport,
    FnetImportUsage,
    FnetImportOpening,
    FnetImportUnpaidOrder,
    FnetImportAcceptedOrder,
}

// 조치와 함께 기록하는 자동 비고 한 줄 (Ledger, SystemLog, ProductOrder의 autoNotes)
public class AutoNoteItem
{
    public int code { get; set; }
    [BsonIgnoreIfNull]
    public string arg { get; set; }
    [BsonIgnoreIfNull]
    public string arg2 { get; set; }

    public string getText()
    {
        return L.i.f("AutoNote_" + (AutoNote)code, arg ?? "", arg2 ?? "");
    }
}

public static class AutoNotes
{
    public const string separator = " · ";

    public static List<AutoNoteItem> of(AutoNote code, string arg = null, string arg2 = null)
    {
        return append(new List<AutoNoteItem>(), code, arg, arg2);
    }

    public static List<AutoNoteItem> of(AutoNote code, AutoNote next)
    {
        return append(of(code), next);
    }

    // list에 덧붙이고 같은 list를 돌려준다.
    public static List<AutoNoteItem> append(List<AutoNoteItem> list, AutoNote code, string arg = null, string arg2 = null)
    {
        list.Add(new AutoNoteItem
        {
            code = (int)code,
            arg = string.IsNullOrEmpty(arg) ? null : arg,
            arg2 = string.IsNullOrEmpty(arg2) ? null : arg2,
        });
        return list;
    }

    // 자동 비고 문구들 뒤에 직접 입력 비고를 이어 붙인다.
    public static string build(List<AutoNoteItem> autoNotes, string note)
    {
        List<string> parts = new List<string>();
        if (autoNotes != null)
        {
            foreach (AutoNoteItem i in autoNotes)
            {
                string text = i.getText();
                if (!string.IsNullOrWhiteSpace(text))
                    parts.Add(text.Trim());
            }
        }
        if (!string.IsNullOrWhiteSpace(note))
            parts.Add(note.Trim());
        return string.Join(separator, parts);
    }
}
