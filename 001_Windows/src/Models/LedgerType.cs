namespace BelvoVex.Models;

// 원장 변동 타입 (Ledger.type)
public enum LedgerType
{
    Charge = 1,
    ChargeRevoke,
    Bonus,
    BonusRevoke,
    Refund,
    Use,
    TransferOut,
    TransferIn,
    TransferCancel,
    Adjust,
    ProductSale,
    ComboSale,
    ComboSaleCancel = 23,
    ProductSaleCancel = 24,
    ComboExchange,
    WalkInFee,
}

// 거래 내역에서 원거래/연결 거래와의 관계
public enum LedgerRefKind
{
    None,
    Origin,
    OriginNotFound,
    Refunded,
    Refunds,
    RefundOrigin,
    RefundOriginLost,
    TransferOut,
    TransferIn,
    TransferCancel,
    TransferTo,
    TransferFrom,
    TransferCanceled,
}
