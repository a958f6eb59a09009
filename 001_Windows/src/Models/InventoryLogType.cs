namespace BelvoVex.Models;

// 재고 변동 타입 (InventoryLog.type)
public enum InventoryLogType
{
    DisplaySet,
    ReceivePiece,
    ReceiveBox,
    Return,
    StockTake,
    Sale,
    SaleCancel,
    Gift,
    GiftCancel,
    ComboGift,
    ComboGiftCancel,
}
