using System;
using System.Collections.Generic;
using System.Linq;


namespace Lanrenor
{
    // 상품 주문 차단 시간대 하나(Product.orderBlockRanges). 끝이 시작보다 이르면 자정을 넘김
    public class OrderBlockRange
    {
        public int fromMinute { get; set; }     // 0..1439 하루 중 분(현지 시각)
        public int toMinute { get; set; }       // 0..1439 하루 중 분(현지 시각)
    }

    public static class OrderBlockTime
    {
        // 상품 하나에 둘 수 있는 차단 시간대 수
        public const int maxRanges = 10;

        /// <summary>현지 시각의 하루 중 분</summary>
        public static int toMinuteOfDay(DateTime local)
        {
            return local.Hour * 60 + local.Minute;
        }

        /// <summary>쓸 수 있는 시간대만 남김(시작 = 끝 제외, 0..1439, 최대 10개, 중복 제거)</summary>
        public static List<OrderBlockRange> normalize(IEnumerable<OrderBlockRange>? ranges)
        {
            var result = new List<OrderBlockRange>();
            if (ranges == null) return result;
            foreach (OrderBlockRange i in ranges)
            {
                if (i == null) continue;
                int from = ((i.fromMinute % 1440) + 1440) % 1440;
                int to = ((i.toMinute % 1440) + 1440) % 1440;
                if (from == to || result.Any(r => r.fromMinute == from && r.toMinute == to)) continue;
                result.Add(new OrderBlockRange { fromMinute = from, toMinute = to });
                if (result.Count >= maxRanges) break;
            }
            return result;
        }

        /// <summary>"22:00~06:00, 12:00~13:00" 형식. 없으면 "-"</summary>
        public static string format(IEnumerable<OrderBlockRange>? ranges)
        {
            List<OrderBlockRange> list = normalize(ranges);
            if (list.Count == 0) return "-";
            return string.Join(", ", list.Select(i => $"{i.fromMinute / 60:D2}:{i.fromMinute % 60:D2}~{i.toMinute / 60:D2}:{i.toMinute % 60:D2}"));
        }
    }
}
