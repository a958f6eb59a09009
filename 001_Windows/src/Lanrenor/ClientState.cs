namespace Lanrenor
{
    // 좌석 상태 - 좌석 기록(ClientLog.state)과 좌석 PC에 이 값이 그대로 감
    public enum ClientState : byte
    {
        Offline,            // 0 꺼짐(연결 없음)
        Idle = 2,           // 2 빈 좌석(켜짐, 로그인 화면)
        Booted = Idle,      // 켜짐 - 빈 좌석과 같은 상태
        InUse,              // 3 사용중
        Pending,            // 4 종료 대기(연결 끊김 유예)
        StaffInUse,         // 5 직원 사용중(좌석 잠금 해제 포함)
        StaffPending,       // 6 직원 종료 대기
        SeatMovePending,    // 7 자리 이동 대기
        Paused,             // 8 일시정지
        ChargeWait,         // 9 충전 대기
        ScreenLocked,       // 10 화면 잠금
        Reserved,           // 11 예약
        Maintenance,        // 12 점검중
    }

    public static class ClientStates
    {
        /// <summary>화면 표시용 좌석 상태명</summary>
        public static string getName(ClientState state)
        {
            switch (state)
            {
                case ClientState.Offline: return Localize.t("State_ClientOffline", "꺼짐");
                case ClientState.Idle: return Localize.t("State_ClientIdle", "빈 좌석");
                case ClientState.InUse: return Localize.t("State_ClientInUse", "사용중");
                case ClientState.Pending: return Localize.t("State_ClientPending", "종료 대기");
                case ClientState.StaffInUse: return Localize.t("State_ClientStaffInUse", "직원 사용중");
                case ClientState.StaffPending: return Localize.t("State_ClientStaffPending", "직원 종료 대기");
                case ClientState.SeatMovePending: return Localize.t("State_ClientSeatMovePending", "자리 이동 대기");
                case ClientState.Paused: return Localize.t("State_ClientPaused", "일시정지");
                case ClientState.ChargeWait: return Localize.t("State_ClientChargeWait", "충전 대기");
                case ClientState.ScreenLocked: return Localize.t("State_ClientScreenLocked", "화면 잠금");
                case ClientState.Reserved: return Localize.t("State_ClientReserved", "예약");
                case ClientState.Maintenance: return Localize.t("State_ClientMaintenance", "점검중");
            }
            return "";
        }
    }

    // 빈 좌석에 거는 차단(ClientLocal.seatBlock). None이면 저장하지 않음
    public enum SeatBlock : byte
    {
        None,
        Reserved,
        Maintenance,
    }

    // 좌석 PC에 보내는 전원 명령
    public enum SeatPowerCommand : byte
    {
        None,
        Shutdown,
        Restart,
    }

    // 좌석 PC가 알려 주는 기능 비트(ClientLive.features)
    [System.Flags]
    public enum ClientSeatFeature
    {
        ScreenLock = 1 << 0,
    }
}
