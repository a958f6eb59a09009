/*
 * Carries visit aggregates; revisitRate is revisitors as a percentage of visitors, and it is 0
 * when there are no visitors, so 3 of 12 gives 25.
 */
namespace BelvoVex.Utils;

/// <summary>
/// 방문 합계. 재방문율의 분모는 방문자 수다.
/// </summary>
public class VisitTotals
{
    public int visitors      { get; init; }
    public int visits        { get; init; }
    public int revisitors    { get; init; }
    public int visitDays     { get; init; }
    public double avgDailyMinutes { get; init; }
    public double avgDailyAmount  { get; init; }

    public double revisitRate => visitors == 0 ? 0 : revisitors * 100.0 / visitors;
}
