using System.Collections.Generic;
using System.Linq;


namespace Lanrenor
{
    // 이용 종료 안내(남은 분) 선택지 - 좌석 PC가 남은 시간이 이 분이 되면 알려 줌
    public static class EndWarn
    {
        /// <summary>고를 수 있는 남은 분(오름차순)</summary>
        public static readonly int[] options = { 1, 3, 5, 10, 15, 30 };

        // 설정이 없을 때 기본으로 알려 주는 분
        private static readonly int[] _defaults = { 1, 5, 10 };

        /// <summary>선택지에 있는 분만 options 순서로 남김. 주어진 것이 없으면(null) 기본값</summary>
        public static int[] normalize(IEnumerable<int>? minutes)
        {
            if (minutes == null) return _defaults.ToArray();
            HashSet<int> set = minutes.ToHashSet();
            return options.Where(set.Contains).ToArray();
        }

        /// <summary>설정 변경 기록용 비트 마스크(비트 = options의 순번)</summary>
        public static long toMask(IEnumerable<int>? minutes)
        {
            long mask = 0;
            if (minutes == null) return mask;
            foreach (int minute in minutes)
            {
                int index = System.Array.IndexOf(options, minute);
                if (index >= 0) mask |= 1L << index;
            }
            return mask;
        }

        public static int[] fromMask(long mask)
        {
            return options.Where((_, index) => (mask & (1L << index)) != 0).ToArray();
        }
    }
}
