namespace Lanrenor
{
    // 상품 주문 상태(ProductOrder.state). 전달완료 전까지가 미완료
    public enum ProductOrderState : byte
    {
        Pending,    // 대기중
        Claiming,   // 처리중
        Preparing,  // 준비중
        Delivered,  // 전달완료
        Canceled,   // 취소됨
    }

    // 상품 주문 종류(ProductOrder.kind)
    public enum ProductOrderKind : byte
    {
        SeatOrder,      // 좌석 주문
        CounterSale,    // 카운터 판매
        CounterGift,    // 증정
        ComboGift,      // 콤보 포함 품목
    }

    // 상품 주문 취소 사유(ProductOrder.cancelReason)
    public enum ProductOrderCancelReason : byte
    {
        OrderMistake,
        LateCancel,
        SaleMistake,
        ComboCanceled,
        Other,
    }

    // 충전 요청 상태(ChargeRequest.state). 승인됨 전까지가 미처리
    public enum ChargeRequestState : byte
    {
        Pending = 1,    // 대기중
        Approving,      // 처리중
        Approved,       // 승인됨
        Rejected,       // 거절됨
        Expired,        // 만료됨
        Canceled,       // 취소됨
    }

    // 카운터 메시지 발신자(Message.sender)
    public enum MessageSender : byte
    {
        Member,     // 손님(좌석 PC)
        Counter,    // 카운터
    }

    // 회원 화면 배경 배치(Store.wallpaperFit)
    public enum WallpaperFit : byte
    {
        Uniform,
        UniformToFill,
        Fill,
    }
}
