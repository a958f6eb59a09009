using System.Globalization;


namespace Lanrenor
{
    // 금액(VND) 표시와 입력 해석
    public static class Money
    {
        // 충전 금액 단위 기본값(오름차순) - 매장 설정이 없을 때 씀
        public static readonly long[] defaultUnits = { 10000, 20000, 50000, 100000, 200000, 500000 };

        // 천 단위 구분 표시 (예: 1,250,000)
        public static string format(long amount)
        {
            return amount.ToString("N0", CultureInfo.InvariantCulture);
        }

        // 화폐 단위를 붙인 표시 (예: 50,000 ₫)
        public static string formatUnit(long amount)
        {
            return format(amount) + " ₫";
        }

        // 입력란의 숫자만 읽어 0 ~ max 사이 값으로 돌려줌. 숫자가 없으면 0
        public static long parse(string? text, long max = 99_999_999L)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            long value = 0;
            foreach (char c in text)
            {
                if (c < '0' || c > '9') continue;
                if (value > (max - (c - '0')) / 10) return max;
                value = value * 10 + (c - '0');
            }
            return value > max ? max : value;
        }
    }
}
