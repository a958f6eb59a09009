using System;


namespace Lanrenor
{
    // 좌석 요금 계산 - 카운터와 좌석 PC가 같은 식으로 계산함.
    // 요금(rate)은 시간당 VND, 누적은 "분·VND"(분 × 시간당 요금) 단위이며 /60 하면 VND.
    public static class Billing
    {
        private const long _minuteMs = 60000;

        // 현재 unix 시각(ms)
        public static long nowMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // UTC 시각 → unix 시각(ms). 로컬 시각은 UTC로 바꿔서 계산
        public static long toEpochMs(DateTime utc)
        {
            if (utc.Kind == DateTimeKind.Local) utc = utc.ToUniversalTime();
            return (utc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;
        }

        // unix 시각(ms) → UTC 시각. 범위를 넘으면 최소/최대 시각
        public static DateTime fromEpochMs(long ms)
        {
            long maxMs = (DateTime.MaxValue.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerMillisecond;
            if (ms >= maxMs) return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            if (ms <= -DateTime.UnixEpoch.Ticks / TimeSpan.TicksPerMillisecond) return DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);
            return DateTime.UnixEpoch.AddMilliseconds(ms);
        }

        // from ~ to 사이에 다 채운 분 수(음수면 0)
        public static long fullMinutes(long fromMs, long toMs)
        {
            return toMs <= fromMs ? 0 : (toMs - fromMs) / _minuteMs;
        }

        // 분·VND 누적을 VND로 바꾼 요금. 최소 요금보다 적으면 최소 요금
        public static long cost(long minuteVnd, long minimumCharge)
        {
            long vnd = minuteVnd <= 0 ? 0 : minuteVnd / 60;
            return vnd < minimumCharge ? minimumCharge : vnd;
        }

        // 시계가 멈춘 동안(일시정지, 충전 대기 등)은 멈춘 시각까지만 계산함
        public static long billingNowMs(long nowMs, bool isClockStopped, long pendingSinceMs)
        {
            return isClockStopped && pendingSinceMs < nowMs ? pendingSinceMs : nowMs;
        }

        // 지금까지의 분·VND 누적. 콤보 전환 시각 뒤의 분은 전환 요금으로 계산
        public static long minuteVndAt(long settledMinuteVnd, long segmentStartMs, long rate, long switchMs, long switchRate, long nowMs)
        {
            long minutes = fullMinutes(segmentStartMs, nowMs);
            if (switchMs <= 0 || nowMs <= switchMs) return settledMinuteVnd + minutes * rate;
            long before = fullMinutes(segmentStartMs, switchMs);
            if (before > minutes) before = minutes;
            return settledMinuteVnd + before * rate + (minutes - before) * switchRate;
        }

        // 잔액이 바닥나는 시각(ms). fromMs는 분 경계, minuteVnd는 그때까지의 누적. 요금이 없으면 long.MaxValue
        public static long exhaustMs(long fromMs, long minuteVnd, long rate, long balance)
        {
            if (rate <= 0) return long.MaxValue;
            long quota = balance * 60 + 59 - minuteVnd;
            if (quota < 0) return fromMs;
            return fromMs + quota / rate * _minuteMs;
        }

        // 콤보 전환(switchMs에 요금이 switchRate로 바뀜)까지 고려한 잔액 소진 시각(ms)
        public static long exhaustMsWithSwitch(long segmentStartMs, long settledMinuteVnd, long rate, long switchMs, long switchRate, long balance)
        {
            if (switchMs <= 0) return exhaustMs(segmentStartMs, settledMinuteVnd, rate, balance);

            long before = fullMinutes(segmentStartMs, switchMs);
            long boundaryMs = segmentStartMs + before * _minuteMs;
            long exhaust = exhaustMs(segmentStartMs, settledMinuteVnd, rate, balance);
            if (exhaust < boundaryMs) return exhaust;

            return exhaustMs(boundaryMs, settledMinuteVnd + before * rate, switchRate, balance);
        }

        // 잔액 소진 뒤 충전을 기다리는 마감 시각(ms). 대기 시간이 없으면 0
        public static long chargeWaitDeadlineMs(long exhaustMs, int minutes)
        {
            if (minutes <= 0) return 0;
            if (exhaustMs == long.MaxValue) return long.MaxValue;
            return exhaustMs + minutes * _minuteMs;
        }
    }
}
