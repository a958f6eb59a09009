namespace BelvoVex.Models;

// 시스템 로그 분류. SystemLog.type = (int)SystemLogAction / 100
public enum SystemLogType
{
    Auth = 1,
    Member = 2,
    Wallet = 3,
    ChargeRequest = 4,
    Seat = 5,
    Order = 6,
    Combo = 7,
    FeeSettings = 8,
    Operation = 9,
    ClientSettings = 10,
    Worker = 11,
    Product = 12,
    System = 13,
}

// 시스템 로그 동작. 백의 자리가 SystemLogType
public enum SystemLogAction
{
    // Auth
    StaffLogin = 101,
    StaffLoginFailed = 102,
    StaffLogout = 103,
    DeviceAuth = 104,
    ShiftHandover = 105,

    // Member
    MemberSignup = 201,
    MemberEdit = 202,
    MemberDelete = 203,
    MemberPasswordReset = 204,
    MemberUnifiedLink = 205,
    MemberGroupAssign = 206,
    MemberGroupCreated = 207,
    MemberGroupEdited = 208,
    MemberGroupDeleted = 209,

    // Wallet
    Charge = 301,
    ChargeRevoke = 302,
    Bonus = 303,
    BonusRevoke = 304,
    Refund = 305,
    Transfer = 306,
    TransferCancel = 307,
    WalletAdjust = 308,
    ChargeMethodChanged = 309,

    // ChargeRequest
    ChargeRequested = 401,
    ChargeApproved = 402,
    ChargeRejected = 403,
    ChargeExpired = 404,

    // Seat
    SeatStaffOpen = 501,
    SeatMove = 502,
    SeatForceClose = 503,
    SessionUnpaid = 504,
    SeatUsedAfterClose = 505,
    SeatPowerOn = 506,
    SeatRestart = 507,
    SeatPowerOff = 508,
    SeatUnlockOpen = 509,
    SeatBlock = 510,
    SeatUnblock = 511,
    SeatPause = 512,
    SeatPauseRelease = 513,
    SeatIntegrityError = 514,
    SeatMemberReserve = 515,
    SeatMemberReserveRelease = 516,
    SeatTeamReserve = 517,
    SeatTeamReserveRelease = 518,
    SeatSessionSwitched = 519,
    SeatScreenLock = 520,
    SeatScreenUnlock = 521,
    SeatScreenUnlockByKey = 522,

    // Order
    OrderRequested = 601,
    OrderCreated = 602,
    OrderLinesChanged = 603,
    OrderPaid = 604,
    OrderDelivered = 605,
    OrderCanceled = 606,
    OrderGifted = 607,
    OrderPrepared = 608,
    OrderMethodChanged = 609,

    // Combo
    ComboSold = 701,
    ComboCanceled = 702,
    ComboRequested = 703,
    ComboCreated = 704,
    ComboEdited = 705,
    ComboDeleted = 706,
    ComboExchanged = 707,
    ComboMethodChanged = 708,

    // FeeSettings
    FeeSettingsChanged = 801,
    SeatGroupCreated = 802,
    SeatGroupEdited = 803,
    SeatGroupDeleted = 804,

    // Operation
    OperationChanged = 901,

    // ClientSettings
    ClientSettingsChanged = 1001,
    SeatCreated = 1002,
    SeatEdited = 1003,
    SeatDeleted = 1004,

    // Worker
    StaffCreated = 1101,
    StaffEdited = 1102,
    StaffDeleted = 1103,
    StaffPermissionChanged = 1104,
    StaffMobileCreated = 1105,
    StaffMobileLinked = 1106,
    StaffMobileUnlinked = 1107,

    // Product
    ProductCreated = 1201,
    ProductEdited = 1202,
    ProductDeleted = 1203,
    ProductCategoryCreated = 1204,
    ProductCategoryEdited = 1205,
    ProductCategoryDeleted = 1206,
    ProductUnitCreated = 1207,
    ProductUnitEdited = 1208,
    ProductUnitDeleted = 1209,
    ProductOrderBlockApplied = 1210,
    ProductSideCreated = 1211,
    ProductSideEdited = 1212,
    ProductSideDeleted = 1213,

    // System
    SystemSettingsChanged = 1301,
    AppStarted = 1302,
    AppStopped = 1303,
    BackupRun = 1304,
    DbRecovered = 1305,
    RestoreRun = 1306,
    FnetImportRun = 1307,
    FnetImageImportRun = 1308,
    CounterUpdateStarted = 1309,
    ClientUpdatePushed = 1310,
    TimeZoneEnforced = 1311,
    ClockCorrected = 1312,
    CounterServiceRepaired = 1313,
    CounterServiceUnavailable = 1314,
    CounterServiceUpdated = 1315,
    ClockChangeDetected = 1316,
    RemoteSupportRequested = 1317,
    RemoteSupportReady = 1318,
    RemoteSupportFailed = 1319,
    RustDeskRestored = 1320,
    RustDeskRestoreFailed = 1321,
    CounterUpdateRemoteStarted = 1322,
    LogPurgeRun = 1323,
}

// SystemLog._refId가 가리키는 문서의 종류
public enum SystemLogRef
{
    None,
    Ledger,
    Session,
    ChargeRequest,
    ComboTicket,
    ProductOrder,
}
