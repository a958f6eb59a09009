/*
 * Holds the backup cycle rules. BackupCycles gives display names, default retention days, and
 * which settings fields each cycle uses. BackupSchedule computes the next local run time after an
 * anchor and formats a schedule summary for logs.
 */
using Lanrenor;

namespace BelvoVex.Utils
{
    public static class BackupCycles
    {
        public const int defaultKeepDays = 5;
        public const int weeklyKeepDays = 15;
        public const int minKeepDays = 1;
        public const int maxKeepDays = 60;

        public static string getName(BackupCycle cycle)
        {
            // Any value other than the three named cycles is shown as "-".
            return cycle switch
            {
                BackupCycle.Hourly => L.i["SysBackup_CycleHourly"],
                BackupCycle.Daily => L.i["SysBackup_CycleDaily"],
                BackupCycle.Weekly => L.i["SysBackup_CycleWeekly"],
                _ => "-",
            };
        }

        /// <summary>
        /// Weekly cycles keep their backups longer by default.
        /// </summary>
        public static int getDefaultKeepDays(BackupCycle cycle)
        {
            return cycle == BackupCycle.Weekly ? weeklyKeepDays : defaultKeepDays;
        }

        /// <summary>
        /// Hourly cycles do not use the hour field.
        /// </summary>
        public static bool usesHour(BackupCycle cycle)
        {
            return cycle != BackupCycle.Hourly;
        }

        /// <summary>
        /// Only weekly cycles use the day of week field.
        /// </summary>
        public static bool usesDayOfWeek(BackupCycle cycle)
        {
            return cycle == BackupCycle.Weekly;
        }
    }

    public static class BackupSchedule
    {
        /// <summary>
        /// Computes the next run time strictly after the anchor.
        /// </summary>
        public static DateTime getNextRunAt(BackupCycle cycle, int hour, int minute, int dayOfWeek, DateTime afterLocal)
        {
            // Clamping keeps out-of-range settings inside the intended hour, day and week; for
            // example, minute 75 becomes 59.
            hour = Math.Clamp(hour, 0, 23);
            minute = Math.Clamp(minute, 0, 59);
            dayOfWeek = Math.Clamp(dayOfWeek, 0, 6);

            switch (cycle)
            {
                case BackupCycle.Hourly:
                {
                    // Truncates the anchor to the start of its hour, keeping its Kind.
                    var baseline = new DateTime(
                        afterLocal.Year,
                        afterLocal.Month,
                        afterLocal.Day,
                        afterLocal.Hour,
                        0,
                        0,
                        afterLocal.Kind);

                    var candidate = baseline.AddMinutes(minute);
                    // Example: minute 15 with an anchor of 10:20 gives 10:15, which is not after
                    // the anchor, so the result is 11:15. An anchor of exactly 10:15 also gives
                    // 11:15, since equality does not count.
                    return candidate > afterLocal ? candidate : candidate.AddHours(1);
                }

                case BackupCycle.Weekly:
                {
                    var candidate = afterLocal.Date;
                    // dayOfWeek follows DayOfWeek numbering with Sunday as 0, and the +7 keeps the
                    // modulo non-negative. Example: an anchor on Wednesday (3) with target Monday
                    // (1) gives (1 - 3 + 7) % 7 = 5 days ahead.
                    candidate = candidate.AddDays((dayOfWeek - (int)afterLocal.DayOfWeek + 7) % 7);
                    candidate = candidate.AddHours(hour);
                    var withMinute = candidate.AddMinutes(minute);
                    // On the same weekday, a time that has already passed moves a full week. A
                    // Wednesday 09:30 target with a Wednesday 14:00 anchor gives the following
                    // Wednesday.
                    return withMinute > afterLocal ? withMinute : withMinute.AddDays(7);
                }

                default:
                {
                    // Covers Daily and any other cycle: today's slot, or tomorrow's when it is not
                    // after the anchor. For example, 02:00 with an anchor of 03:10 gives 02:00 the
                    // next day.
                    var candidate = afterLocal.Date;
                    candidate = candidate.AddHours(hour);
                    var withMinute = candidate.AddMinutes(minute);
                    return withMinute > afterLocal ? withMinute : withMinute.AddDays(1);
                }
            }
        }

        /// <summary>
        /// Produces a human readable summary of the schedule for logs.
        /// </summary>
        public static string describe(BackupCycle cycle, int hour, int minute, int dayOfWeek)
        {
            switch (cycle)
            {
                case BackupCycle.Hourly:
                    // Only the minute is shown, padded to two digits, so minute 5 prints as 05.
                    return L.i.f("SysBackup_SchedHourlyFormat", minute.ToString("D2"));

                case BackupCycle.Weekly:
                    // Only the weekday is clamped here; hour and minute are printed as given.
                    return L.i.f("SysBackup_SchedWeeklyFormat", ComboText.getWeekdayName(Math.Clamp(dayOfWeek, 0, 6)), $"{hour:D2}:{minute:D2}");

                default:
                    return L.i.f("SysBackup_SchedDailyFormat", $"{hour:D2}:{minute:D2}");
            }
        }
    }
}
