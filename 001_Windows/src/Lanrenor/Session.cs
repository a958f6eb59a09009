namespace Lanrenor
{
    // 세션 상태(Session.state)
    public enum SessionState : byte
    {
        Active,
        PendingClose,
        Closed = 3,
    }

    // 종료 대기 사유(Session.pendingReason)
    public enum PendingReason : byte
    {
        None,
        Disconnected,   // 연결 끊김 - 유예 시간 뒤 종료
        SeatMove,       // 자리 이동 대기
        Pause,          // 일시정지
        ChargeWait,     // 잔액 소진 후 충전 대기
    }

    // 이용 시작·자리 이동 결과 - 로그인 응답으로 좌석 PC에 감
    public enum SessionStartResult : byte
    {
        Ok,
        DbError,
        SeatNotFound,
        AlreadyInUse,
        InsufficientBalance,
        FeeNotConfigured,
        SeatPaused,
        PausedWithCombo,
        TooManySeatMoves,
        SeatBlocked,
        TeamWaiting,
        NotYourSeat,
        NotReserved,
    }
}
