namespace BelvoVex.Models;

// 결제 수단 변경 불가/실패 사유
public enum MethodChangeFailReason
{
    None,
    LedgerNotFound,
    NotChangeable,
    InvalidMethod,
    Tampered,
    WalletPunishment = Tampered,
    Reversed,
    HasRefundLedger = Reversed,
    Conflict,
    OrderSyncFailed,
    DbError,
}
