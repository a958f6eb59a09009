using System.Windows;

namespace BelvoVex.Utils;

/// <summary>
/// 시간 선택 항목 텍스트(시·분).
/// </summary>
public static class TimeChoice
{
    /// <summary>
    /// Yields "00" through "24", 25 items, while minutes yields "00" through "59".
    /// </summary>
    public static readonly IReadOnlyList<string> hours = buildNumberTexts(0, 24);
    public static readonly IReadOnlyList<string> minutes = buildNumberTexts(0, 59);

    public static List<string> buildNumberTexts(int from, int to)
    {
        List<string> items = new List<string>(to - from + 1);
        for (int number = from; number <= to; number++)
            items.Add(number.ToString("D2"));

        return items;
    }

    /// <summary>
    /// 항목 텍스트 -&gt; int. 문자열 숫자만 처리하고, 파싱 못 하면 0.
    /// </summary>
    public static int parse(object item)
    {
        if (item is string text && int.TryParse(text, out int number))
            return number;

        return 0;
    }

    public static string toHourText(int totalMinutes)
    {
        // Negatives clamp to 0. 125 gives "02" here and "05" from toMinuteText. Hours never wrap,
        // so 1500 gives "25".
        return (Math.Max(0, totalMinutes) / 60).ToString("D2");
    }

    public static string toMinuteText(int totalMinutes)
    {
        return (Math.Max(0, totalMinutes) % 60).ToString("D2");
    }

    /// <summary>
    /// 1440분(24:00) 이상은 하루 안의 분으로 접는다.
    /// </summary>
    public static int normalizeMinuteOfDay(int totalMinutes)
    {
        // 1440 becomes 0 and 1500 becomes 60. Negative values pass through unchanged.
        return totalMinutes >= 1440 ? totalMinutes % 1440 : totalMinutes;
    }
}
