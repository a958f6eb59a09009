namespace BelvoVex.Models;

// 세션 종료 사유 (Session.closeReason, 0 = 종료 전)
public enum CloseReason
{
    UserLogout = 1,
    GraceExpired,
    InsufficientBalance,
    StaffForced,
    Takeover,
    SeatNotConnected,
    ScreenLockAutoEnd,
}
