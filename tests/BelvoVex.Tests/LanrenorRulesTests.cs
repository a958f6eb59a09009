using Lanrenor;

namespace BelvoVex.Tests;

/// <summary>좌석 요금과 매장 설정 값 정리(Lanrenor): 카운터와 좌석 PC가 같은 값을 내야 하는 규칙들.</summary>
public sealed class LanrenorRulesTests
{
    private const long minute = 60000;

    [Fact]
    public void costIsWholeDongsWithTheMinimumChargeAsFloor()
    {
        // 시간당 6,000 → 분당 100. 3분 = 300 < 최소 500
        Assert.Equal(500, Billing.cost(3 * 6000, 500));
        Assert.Equal(1000, Billing.cost(10 * 6000, 500));
        // 시간당 100 × 1분 = 1.66… → 1
        Assert.Equal(1, Billing.cost(100, 0));
        Assert.Equal(0, Billing.fullMinutes(minute, 0));
    }

    [Fact]
    public void balanceRunsOutAfterTheLastAffordableMinute()
    {
        Assert.Equal(10 * minute, Billing.exhaustMs(0, 0, 6000, 1000));
        // 이미 쓴 만큼 앞당겨지고, 모자라면 시작 시각
        Assert.Equal(7 * minute, Billing.exhaustMs(0, 3 * 6000, 6000, 1000));
        Assert.Equal(0, Billing.exhaustMs(0, 20 * 6000, 6000, 1000));
        Assert.Equal(long.MaxValue, Billing.exhaustMs(0, 0, 0, 0));
    }

    [Fact]
    public void comboSwitchBillsTheMinutesAfterItAtTheSwitchRate()
    {
        // 5분 무료(시간대 콤보) 뒤 시간당 6,000
        Assert.Equal(3 * 6000, Billing.minuteVndAt(0, 0, 0, 5 * minute, 6000, 8 * minute));
        Assert.Equal(15 * minute, Billing.exhaustMsWithSwitch(0, 0, 0, 5 * minute, 6000, 1000));
        // 전환 전에 바닥나면 전환 요금은 상관없음
        Assert.Equal(2 * minute, Billing.exhaustMsWithSwitch(0, 0, 30000, 5 * minute, 0, 1000));
    }

    [Fact]
    public void stoppedClockAndChargeWaitDeadline()
    {
        Assert.Equal(5 * minute, Billing.billingNowMs(9 * minute, true, 5 * minute));
        Assert.Equal(9 * minute, Billing.billingNowMs(9 * minute, false, 5 * minute));
        Assert.Equal(0, Billing.chargeWaitDeadlineMs(10 * minute, 0));
        Assert.Equal(15 * minute, Billing.chargeWaitDeadlineMs(10 * minute, 5));
        Assert.Equal(long.MaxValue, Billing.chargeWaitDeadlineMs(long.MaxValue, 5));
    }

    [Fact]
    public void seatPayMethodsNeedCashBankOrCard()
    {
        Assert.Equal(new[] { PayMethod.Cash, PayMethod.Card, PayMethod.Wallet },
            PayMethods.normalizeClient(new List<int> { 4, 3, 1, 3, 9 }, PayMethods.clientDefault));
        Assert.False(PayMethods.isSelectable(PayMethod.Wallet, false));
        Assert.False(PayMethods.isSelectable(PayMethod.None));
    }

    [Fact]
    public void endWarnKeepsKnownMinutesInOptionOrder()
    {
        Assert.Equal(new[] { 1, 30 }, EndWarn.normalize(new[] { 30, 7, 1, 1 }));
    }
}
