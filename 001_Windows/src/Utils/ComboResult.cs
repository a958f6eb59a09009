/*
 * Carries the outcome of a combo operation: factories build success, already-done and failure
 * results, and getMessage turns a failure reason into display text.
 */
using BelvoVex.Models;

namespace BelvoVex.Utils;

public class ComboResult
{
    public bool isOk { get; init; }
    public ComboFailReason reason { get; init; }
    public ComboTicket? ticket { get; init; }
    public string? ledgerId { get; init; }
    public bool isTicketNotLinked { get; init; }
    public bool isAlreadyDone { get; init; } // idempotent: ticket window already written
    // True when SEATS part failed after the loop row was committed.
    public bool isBundleFailed { get; init; }
    // True when a two-phase multi-link refund could not cancel the SEATS/ITEMS legs.
    public bool isBundleNotCanceled { get; init; }
    public string? shortageName { get; init; } // item name when reason == SoldOut or OrderBlocked

    /// <summary>
    /// A result with isTicketNotLinked is not ok even though it still carries the ticket and ledger
    /// id; isBundleFailed is recorded without changing isOk.
    /// </summary>
    public static ComboResult ok(ComboTicket ticket, string ledgerId, bool isTicketNotLinked = false, bool isBundleFailed = false) =>
        new() { isOk = !isTicketNotLinked, ticket = ticket, ledgerId = ledgerId, isTicketNotLinked = isTicketNotLinked, isBundleFailed = isBundleFailed };

    /// <summary>
    /// Counts as success and reuses the ledger id already stored on the ticket.
    /// </summary>
    public static ComboResult alreadyDone(ComboTicket ticket) =>
        new() { isOk = true, ticket = ticket, ledgerId = ticket._ledgerId, isAlreadyDone = true };

    /// <summary>
    /// Only the reason is set, so isOk is false and ticket and ledgerId stay null.
    /// </summary>
    public static ComboResult fail(ComboFailReason reason) => new() { reason = reason };

    /// <summary>
    /// Each listed reason reads its own text key; the two shortage reasons also format in
    /// shortageName, using an empty string when it is null.
    /// </summary>
    public string getMessage()
    {
        switch (this.reason)
        {
            case ComboFailReason.NotFound: return L.i["Combo_FailNotFound"];
            case ComboFailReason.NotSellable: return L.i["Combo_FailNotSellable"];
            case ComboFailReason.InvalidAmount: return L.i["Combo_FailInvalidAmount"];
            case ComboFailReason.Insufficient: return L.i["Combo_FailInsufficient"];
            case ComboFailReason.NoRoomWhileInUse: return L.i["Combo_FailNoRoomWhileInUse"];
            case ComboFailReason.InProgress: return L.i["Combo_FailInProgress"];
            case ComboFailReason.NotCancelable: return L.i["Combo_FailNotCancelable"];
            case ComboFailReason.InUse: return L.i["Combo_FailInUse"];
            case ComboFailReason.NotRefunded: return L.i["Combo_FailNotRefunded"];
            case ComboFailReason.DbError: return L.i["Combo_FailDbError"];
            case ComboFailReason.SoldOut: return L.i.f("Combo_FailSoldOutFormat", this.shortageName ?? "");
            case ComboFailReason.OrderBlocked: return L.i.f("Combo_FailOrderBlockedFormat", this.shortageName ?? "");
        }
        // Reasons not listed above give an empty message.
        return "";
    }
}
