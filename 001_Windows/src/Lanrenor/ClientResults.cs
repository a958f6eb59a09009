namespace Lanrenor
{
    // ============================
    // === 좌석 PC 응답 코드     ===
    // ============================

    // 회원 가입·로그인·통합 계정 연결 결과
    public enum ClientAccountResult : byte
    {
        Ok,
        NotFoundOrBadPassword,
        PasswordNotSet,
        NoSuchAccount,
        Duplicate,
        Conflict,
        WrongArgs,
        InvalidInput,
        CentralUnreachable,
        DbError,
    }

    // 통합 계정 연결 방식
    public enum ClientUnifiedAccountLinkMode : byte
    {
        Join,       // 이미 있는 통합 계정에 연결
        Create,     // 통합 계정을 새로 만들어 연결
    }

    // 회원 정보 요청 방식
    public enum ClientProfileMode : byte
    {
        Get,        // 조회
        Update,     // 변경
    }

    public enum ClientProfileResult : byte
    {
        Ok,
        Denied,
        NotLoggedIn,
        AccountNotFound,
        TooFast,
        WrongPassword,
        InvalidInput,
        UnifiedBadPassword,
        UnifiedUnreachable,
        DbError,
    }

    // 최초 비밀번호 설정 결과
    public enum ClientPasswordSetResult : byte
    {
        Ok,
        InvalidInput,
        Throttled,
        NotFound,
        AlreadySet,
        DbError,
    }

    // 화면 잠금 요청 방식
    public enum ClientScreenLockMode : byte
    {
        Lock,
        UnlockPassword,
        UnlockStaffKey,
    }

    public enum ClientScreenLockResult : byte
    {
        Ok,
        NotLoggedIn,
        WrongUser,
        Busy,
        LockDisabled,
        NotAllowed,
        NotLockable,
        BadTime,
        NoPassword,
        WrongPassword,
        NotLocked,
        NotYourSession,
        NoSession,
        DbError,
    }

    // 일시정지 요청 결과
    public enum ClientPauseResult : byte
    {
        Ok,
        NotFound,
        SessionMismatch,
        Denied,
        NotPausable,
        DbError,
    }

    // 좌석 잠금 해제(직원 키) 결과
    public enum ClientUnlockOpenResult : byte
    {
        Ok,
        SeatNotFound,
        AlreadyInUse,
        Throttled,
        DbError,
    }

    // 단체 예약 도착 취소 결과
    public enum ClientTeamCancelResult : byte
    {
        Ok,
        NotTeam,
        DbError,
    }

    // 회원 화면 배경 요청 결과. None = 배경 없음
    public enum ClientWallpaperResult : byte
    {
        Ok,
        None,
        NotFound,
        Busy,
        DbError,
    }

    // 콤보 목록 요청 결과
    public enum ClientComboListResult : byte
    {
        Ok,
        SeatNotFound,
        Forbidden,
        DbError,
    }

    // 상품 목록 요청 결과
    public enum ClientProductListResult : byte
    {
        Ok,
        SeatNotFound,
        Forbidden,
        DbError,
    }

    // 상품 이미지 요청 결과. None = 이미지 없음
    public enum ClientProductImageResult : byte
    {
        Ok,
        None,
        NotFound,
        SeatNotFound,
        Forbidden,
        Busy,
        DbError,
    }

    // 하드웨어 정보 보고 결과
    public enum ClientHardwareResult : byte
    {
        Ok,
        Invalid,
        Throttled,
        SeatNotFound,
        DbError,
    }

    // 카운터 메시지 요청 방식
    public enum MessageMode : byte
    {
        List,       // after 이후 메시지 목록
        Read,       // 읽음 처리 후 목록
        Send,       // 회원 메시지 저장 후 목록 (after 뒤에 본문)
    }

    public enum MessageResult : byte
    {
        Ok,
        InvalidRequest,
        EmptyText,
        TooLong,
        DbError,
    }

    // ============================
    // === 원격 요청 응답 코드   ===
    // ============================

    // 카운터 로그 요청 결과. None = 아직 거절 사유 없음
    public enum CounterLogResult : byte
    {
        None,
        Ok,
        NotFound,
        Busy,
        Rejected,
        TicketExpired,
        WrongCounter,
        Internal,
    }
}
