namespace BelvoVex.Models;

// 입장권 상태 (ComboTicket.state)
public enum ComboTicketState
{
    Active = 1,
    Canceled,
    Exchanged,
}

// 입장권 교환 금액 산정 방식
public enum ComboExchangeMode
{
    Full,
    Prorated = 2,
}

// 입장권 판매/취소 실패 사유
public enum ComboFailReason
{
    NotFound,
    NotSellable,
    SoldOut,
    OrderBlocked,
    InvalidAmount,
    Insufficient,
    NoRoomWhileInUse,
    InProgress,
    InUse,
    NotCancelable,
    NotRefunded,
    DbError,
}
