namespace BelvoVex.Models;

// 상품 주문을 취소한 쪽 (ProductOrder.canceledBy)
public enum ProductOrderCanceledBy
{
    Customer = 1,
}
