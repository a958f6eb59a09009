using System;
using System.Collections.Generic;
using System.Linq;
using BelvoVex.Models;


namespace Lanrenor
{
    // 콤보 종류(Combo.type). 0 = 콤보 없음(Session.comboType)
    public enum ComboType : byte
    {
        Window = 1, // 시간대 - 정해진 시간대 안에서 무제한
        Duration,   // 시간 - 정해진 분만큼 사용
    }

    // 콤보 조건 표시 문구
    public static class ComboText
    {
        /// <summary>요일명 (0 = 일요일 ~ 6 = 토요일)</summary>
        public static string getWeekdayName(int dayOfWeek)
        {
            switch (dayOfWeek)
            {
                case 0: return Localize.t("Weekday_Sun", "일");
                case 1: return Localize.t("Weekday_Mon", "월");
                case 2: return Localize.t("Weekday_Tue", "화");
                case 3: return Localize.t("Weekday_Wed", "수");
                case 4: return Localize.t("Weekday_Thu", "목");
                case 5: return Localize.t("Weekday_Fri", "금");
                case 6: return Localize.t("Weekday_Sat", "토");
            }
            return "";
        }

        /// <summary>콤보 종류명</summary>
        public static string getTypeName(ComboType type)
        {
            switch (type)
            {
                case ComboType.Window: return Localize.t("Combo_TypeWindow", "시간대");
                case ComboType.Duration: return Localize.t("Combo_TypeDuration", "시간");
            }
            return "";
        }

        /// <summary>분을 "N시간 M분"으로 표시</summary>
        public static string formatDuration(long minutes)
        {
            if (minutes < 0) minutes = 0;
            long hours = minutes / 60;
            long rest = minutes % 60;
            if (hours == 0) return Localize.t("Combo_DurationMinuteFormat", "{0}분", rest);
            if (rest == 0) return Localize.t("Combo_DurationHourFormat", "{0}시간", hours);
            return Localize.t("Combo_DurationHourMinuteFormat", "{0}시간 {1}분", hours, rest);
        }

        /// <summary>하루 중 분(0~1439)을 "HH:mm"으로 표시</summary>
        private static string formatTime(int minuteOfDay)
        {
            int m = ((minuteOfDay % 1440) + 1440) % 1440;
            return $"{m / 60:D2}:{m % 60:D2}";
        }

        /// <summary>시간대 표시. 시작 = 끝이면 종일, 끝이 더 이르면 다음 날까지</summary>
        private static string formatWindow(int fromMinute, int toMinute)
        {
            if (fromMinute == toMinute) return Localize.t("Combo_AllDay", "종일");
            if (toMinute < fromMinute) return Localize.t("Combo_OvernightWindowFormat", "{0}~익일 {1}", formatTime(fromMinute), formatTime(toMinute));
            return Localize.t("Combo_WindowFormat", "{0}~{1}", formatTime(fromMinute), formatTime(toMinute));
        }

        /// <summary>사용 조건 표시 (시간대 / 시간 + 시간대)</summary>
        public static string formatCondition(ComboType type, int fromMinute, int toMinute, int durationMinutes)
        {
            if (type == ComboType.Duration)
                return Localize.t("Combo_ConditionDurationFormat", "{0} ({1})", formatDuration(durationMinutes), formatWindow(fromMinute, toMinute));
            return formatWindow(fromMinute, toMinute);
        }

        /// <summary>유효 기간 표시</summary>
        public static string formatValidDays(int validDays)
        {
            return Localize.t("Combo_ValidDaysFormat", "{0}일", validDays);
        }

        /// <summary>사용 가능한 좌석 그룹 이름들</summary>
        public static string formatSeatGroups(IEnumerable<ComboSeatGroup>? seatGroups)
        {
            List<string> names = (seatGroups ?? Enumerable.Empty<ComboSeatGroup>()).Select(i => i.name).Where(i => !string.IsNullOrEmpty(i)).ToList();
            return names.Count == 0 ? "-" : string.Join(", ", names);
        }

        /// <summary>판매 조건 표시 (판매 요일 + 판매 시간). 제한이 없으면 항상</summary>
        public static string formatSaleCondition(int weekdayMask, int fromMinute, int toMinute)
        {
            bool anyDay = (weekdayMask & 0x7F) == 0 || (weekdayMask & 0x7F) == 0x7F;
            if (anyDay && fromMinute == toMinute) return Localize.t("Combo_SaleAlways", "항상");

            var parts = new List<string>();
            if (!anyDay)
                parts.Add(string.Join("·", Enumerable.Range(0, 7).Where(i => (weekdayMask & (1 << i)) != 0).Select(getWeekdayName)));
            if (fromMinute != toMinute)
                parts.Add(formatWindow(fromMinute, toMinute));
            return string.Join(" ", parts);
        }

        /// <summary>판매 상태 표시 (판매 중지 / 판매중 / 판매 시간 외)</summary>
        public static string formatSaleState(Combo combo, DateTime nowUtc)
        {
            if (!combo.getIsActive()) return Localize.t("Combo_SaleStopped", "판매 중지");
            if (combo.isSellableAt(nowUtc)) return Localize.t("Combo_SaleOn", "판매중");
            return Localize.t("Combo_SaleOutOfHours", "판매 시간 외");
        }
    }
}
