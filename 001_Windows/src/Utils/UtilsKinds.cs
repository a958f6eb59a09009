namespace BelvoVex.Utils;

// 판매 순위 종류
public enum SalesRankKind
{
    Product,
    Combo,
    Charge,
}

// 보관 기간 정리 대상 (여러 개를 묶어 넘긴다)
[Flags]
public enum PurgeTarget
{
    ChargeRequest = 1,
    SystemLog = 2,
    ClientLog = 4,
    Message = 8,
    AppLog = 16,
}

// 정리를 시작한 주체
public enum PurgeTrigger
{
    Manual,
    Scheduled,
}

// 자동 백업 주기
public enum BackupCycle
{
    Hourly,
    Daily,
    Weekly,
}

// 백업을 시작한 주체
public enum BackupTrigger
{
    Manual,
    Scheduled,
}

// 하드웨어 부품
public enum HardwarePart
{
    Cpu,
    Gpu,
    Memory,
    Board,
    Disk,
}

// 하드웨어 변경 종류
public enum HardwareChangeKind
{
    Added,
    Removed,
    Replaced,
}

// 일별 매출 내역의 행 종류
public enum BreakdownRowKind
{
    Staff,
    PeriodStaff,
    DaySum,
    Grand,
    Empty,
}

// 지갑 조작 실패 사유 (성공 시 None)
public enum WalletFailReason
{
    None,
    NotFound,
    Insufficient,
    InvalidAmount,
    InvalidType,
    RefundExceeded,
    SameAccount,
    InUse,
    NoRoom,
    DbError,
}

// 재고 조작 실패 사유
public enum InventoryFailReason
{
    ProductNotFound,
    NoUnitsPerBox,
    InvalidValue,
    Insufficient,
    Overflow,
    DbError,
}
