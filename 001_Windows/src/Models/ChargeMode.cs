namespace BelvoVex.Models;

// 카운터의 지갑 조작 종류 (충전 창의 모드)
public enum ChargeMode
{
    Charge,
    ChargeRevoke,
    Bonus,
    BonusRevoke,
    Refund,
    Extend,
}
