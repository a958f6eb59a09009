using norveRio;


namespace Lanrenor
{
    // 세션 현재 상태 클래스
    public class SessionLiveInfo
    {
        /// <summary>
        /// Only _id is declared nullable. The other string properties have no initialiser, so they
        /// stay null until assigned even though their type is non-nullable. Fields ending in Ms
        /// hold millisecond values, so one minute is 60,000. This matters when comparing them with
        /// the minute fields such as graceMinutes or pauseMinutes.
        /// </summary>
        public string? _id { get; set; }

        // 로그인 아이디
        public string loginId { get; set; }

        // 손님명
        public string name { get; set; }

        // 규격화된 아이디
        public string unifiedId { get; set; }

        // 서버 발행 세션 토큰
        public string sessionToken { get; set; }

        // 세션 시작 unix 시각(ms)
        public long startedAtMs { get; set; }

        // 요금 산정 구간 시작 시각(ms)
        public long segmentStartMs { get; set; }

        // 확정 분 요금(VND)
        public long settledMinuteVnd { get; set; }

        // 확정 분
        public long settledMinutes { get; set; }

        // 좌석 번호
        public int seatNumber { get; set; }

        // 좌석명
        public string seatName { get; set; }

        // 시간당 요금
        public long hourlyRate { get; set; }

        // 최소 요금
        public long minimumCharge { get; set; }

        // 콤보 이름
        public string comboName { get; set; }

        // 콤보 타입
        public int comboType { get; set; }

        // 콤보 시작 분
        public int comboFromMinute { get; set; }

        // 콤보 종료 분
        public int comboToMinute { get; set; }

        // 콤보 길이(분)
        public int comboDurationMinutes { get; set; }

        // 콤보 전환 시각(ms)
        public long comboSwitchMs { get; set; }

        // 전환 요금
        public long switchRate { get; set; }

        // 메인(포인트) 잔액
        public long walletMain { get; set; }

        // 보너스 잔액
        public long walletBonus { get; set; }

        // 누적 과금액(VND)
        public long chargedVnd { get; set; }

        // 유예 시간(분)
        public int graceMinutes { get; set; }

        // 연결 종료 시 이용 종료 여부
        public bool endOnDisconnect { get; set; }

        // 이용 상태
        public int state { get; set; }

        // 대기 사유
        public int pendingReason { get; set; }

        // 대기 시작 시각(ms)
        public long pendingSinceMs { get; set; }

        // 좌석 이동 대기 시간(분)
        public int seatMoveWaitMinutes { get; set; }

        // 직원 여부
        public bool isStaff { get; set; }

        // 상품 주문 수
        public int productOrderCount { get; set; }

        // 상품 주문 변경 스탬프
        public long productOrderStamp { get; set; }

        // 안 읽은 카운터 메시지 수
        public int messageUnreadCount { get; set; }

        // 메시지 변경 스탬프
        public long messageStamp { get; set; }

        // 일시정지 시간(분)
        public int pauseMinutes { get; set; }

        // 충전 대기 시간(분)
        public int chargeWaitMinutes { get; set; }

        // 충전 대기 보류 여부
        public bool chargeWaitHeld { get; set; }

        // 화면 잠금 시각(ms)
        public long screenLockMs { get; set; }

        // 자동 종료 시각(ms)
        public long autoEndMs { get; set; }
    }
}
