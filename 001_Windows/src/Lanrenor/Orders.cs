namespace Lanrenor
{
    // 상품 주문 상태(ProductOrder.state). 전달완료 전까지가 미완료. 0은 쓰지 않음(이관 자료: 1 대기, 4 전달완료)
    public enum ProductOrderState : byte
    {
        Pending = 1,    // 대기중
        Claiming,   // 처리중
        Preparing,  // 준비중
        Delivered,  // 전달완료
        Canceled,   // 취소됨
    }

    // 상품 주문 종류(ProductOrder.kind). 이관 자료가 좌석 주문 1, 카운터 판매 2, 증정 4로 씀
    public enum ProductOrderKind : byte
    {
        SeatOrder = 1,      // 좌석 주문
        CounterSale = 2,    // 카운터 판매
        ComboGift = 3,      // 콤보 포함 품목
        CounterGift = 4,    // 증정
    }

    // 상품 주문 취소 사유(ProductOrder.cancelReason). 0 = 사유 없음(저장하지 않음)
    public enum ProductOrderCancelReason : byte
    {
        OrderMistake = 1,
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
