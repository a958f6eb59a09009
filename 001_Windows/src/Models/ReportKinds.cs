namespace BelvoVex.Models;

// 기간 선택 방식
public enum PeriodMode
{
    Month,
    Year,
    Custom,
}

// 매출 내역 묶음 종류
public enum BreakdownGroupKind
{
    Pc,
    Category,
    Side,
    Uncategorized,
}

// 회원 목록 정렬
public enum MemberSort
{
    RegisterDesc,
    RegisterAsc,
    LastLoginDesc,
    LastLoginAsc,
    LoginIdAsc,
    LoginIdDesc,
    NameAsc,
    NameDesc,
}

// 하드웨어 변경 목록 필터
public enum HardwareChangeFilter
{
    All,
    Open,
    Confirmed,
}
