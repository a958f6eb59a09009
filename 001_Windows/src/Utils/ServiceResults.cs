using BelvoVex.Models;

namespace BelvoVex.Utils
{
    // ============================
    // === Seat-PC answers      ===
    // ============================

    // The byte a seat gets back for a session end request.
    public enum SessionEndResult : byte
    {
        Ok,
        NotFound,
        Forbidden,
    }

    public enum SeatMoveMode : byte
    {
        Begin,
        Cancel,
    }

    public enum SeatMoveResult : byte
    {
        Ok,
        NotFound,
        Forbidden,
        Disabled,
        NotMovable,
        DbError,
    }

    public enum ProductOrderMode : byte
    {
        List,
        Ensure,
        Cancel,
    }

    public enum ProductOrderResult : byte
    {
        Ok,
        InvalidRequest,
        Forbidden,
        InvalidProduct,
        NotCancelable,
        DbError,
    }

    // ============================
    // === Combo exchange       ===
    // ============================

    public enum ComboExchangeFail
    {
        None,
        NotInUse,
        InProgress,
        Blocked,
        TooManySegments,
        TargetNotIdle,
        Conflict,
        FeeNotConfigured,
        NotAttachable,
        NotExchangeable,
        AmountChanged,
        Insufficient,
        NoRoom,
        DbError,
    }

    public class ComboExchangeResult
    {
        public bool isOk { get; init; }
        public ComboExchangeFail reason { get; init; }
        // Message key of the seat move block when reason == Blocked.
        public string? blockKey { get; init; }
        public ComboExchangeQuote? quote { get; init; }
        public ComboTicket? ticket { get; init; }
        public string? ledgerId { get; init; }
        public bool isTicketNotLinked { get; init; }
        public bool isMoved { get; init; }
        public Lanrenor.SessionStartResult moveResult { get; init; }
        public bool isComboAttached { get; init; }

        public static ComboExchangeResult fail(ComboExchangeFail reason) => new() { reason = reason };

        public string getMessage()
        {
            switch (this.reason)
            {
                case ComboExchangeFail.Blocked: return L.i[this.blockKey ?? "ComboExchange_FailBlocked"];
                case ComboExchangeFail.AmountChanged: return L.i["ComboExchange_AmountChanged"];
                case ComboExchangeFail.None: return "";
            }
            return L.i["ComboExchange_Fail" + this.reason];
        }
    }

    // ============================
    // === Restore / printing   ===
    // ============================

    public enum RestoreResult
    {
        Success,
        CompletedWithErrors,
        Failed,
        Canceled,
        AlreadyRunning,
    }
}

namespace BelvoVex.Utils.Printing
{
    public enum ReceiptPrintResult
    {
        Printed,
        NoPrinter,
        PrinterNotFound,
        Failed,
    }
}
