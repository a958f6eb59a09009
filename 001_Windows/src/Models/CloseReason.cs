namespace BelvoVex.Models;

// 세션 종료 사유 (Session.closeReason)
public enum CloseReason
{
    UserLogout,
    StaffForced,
    InsufficientBalance,
    LowBalance,
    GraceExpired,
    Takeover,
    SeatNotConnected,
    ScreenLockAutoEnd,
}
