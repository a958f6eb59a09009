/*
 * Measures elapsed time with a Stopwatch started at construction, scaled to milliseconds or
 * microseconds. Current readings count from construction, and delta readings count from the
 * previous delta reading. getDelta and getCurrentAndDelta share lastCount, so calling either
 * resets the baseline for both. Time holds one pair of readings and formats them.
 */
using System.Diagnostics;

namespace norveRio
{
public class wTimestamp
{
	public struct Time
	{
		public ulong currentTime;
		public ulong deltaTime;
		public uint multiplier;

		public override string ToString()
		{
			return toStringCurrentTime() + " " + toStringDeltaTime();
		}

		public string toStringCurrentTime()
		{
			var time = currentTime;

			// Hours do not wrap at 24. For multiplier 1000, a value of 3,723,004 gives
			// 01:02:03.004; any multiplier other than 1000 or 1,000,000 yields an empty string.
			if (multiplier == 1000000)
			{
				return $"{time / (3600ul * 1000000ul):D2}" +
					$":{(time / (60ul * 1000000ul)) % 60ul:D2}" +
					$":{(time / 1000000ul) % 60ul:D2}" +
					$".{(time / 1000ul) % 1000ul:D3}.{time % 1000ul:D3}";
			}

			if (multiplier == 1000)
			{
				return $"{time / (3600ul * 1000ul):D2}" +
					$":{(time / (60ul * 1000ul)) % 60ul:D2}" +
					$":{(time / 1000ul) % 60ul:D2}.{time % 1000ul:D3}";
			}

			return "";
		}

		public string toStringDeltaTime()
		{
			var time = deltaTime;

			if (multiplier == 1000000)
			{
				return $"{time / 1000000ul:D4}.{(time / 1000ul) % 1000ul:D3}.{time % 1000ul:D3}";
			}

			if (multiplier == 1000)
			{
				return $"{time / 1000ul:D4}.{time % 1000ul:D3}";
			}

			return "";
		}
	}

	private Stopwatch stopwatch;
	private ulong frequency;
	private ulong initCount;
	private ulong lastCount;

	public wTimestamp()
	{
		stopwatch = Stopwatch.StartNew();
		frequency = (ulong)Stopwatch.Frequency;
		initCount = lastCount = (ulong)stopwatch.ElapsedTicks;
	}

	public Time getCurrentAndDeltaMicro()
	{
		return getCurrentAndDelta(1000000);
	}

	public Time getCurrentAndDeltaMilli()
	{
		return getCurrentAndDelta(1000);
	}

	public ulong getCurrentMicro()
	{
		return getCurrent(1000000);
	}

	public ulong getCurrentMilli()
	{
		return getCurrent(1000);
	}

	public ulong getDeltaMicro()
	{
		return getDelta(1000000);
	}

	public ulong getDeltaMilli()
	{
		return getDelta(1000);
	}

	private Time getCurrentAndDelta(uint multiplier)
	{
		var count = (ulong)stopwatch.ElapsedTicks;

		var time = new Time();
		time.currentTime = scaleTicks(count - initCount, multiplier);
		time.deltaTime = scaleTicks(count - lastCount, multiplier);
		time.multiplier = multiplier;

		lastCount = count;

		return time;
	}

	private ulong scaleTicks(ulong ticks, uint multiplier)
	{
		// Whole seconds and the remainder are scaled separately, so the multiplication stays in
		// range for large tick counts. With frequency 10,000,000, 25,000,000 ticks at 1000 give
		// 2000 + 500 = 2500 ms.
		return ticks / frequency * multiplier + ticks % frequency * multiplier / frequency;
	}

	private ulong getCurrent(uint multiplier)
	{
		return scaleTicks((ulong)(stopwatch.ElapsedTicks - (long)initCount), multiplier);
	}

	private ulong getDelta(uint multiplier)
	{
		var count = (ulong)stopwatch.ElapsedTicks;

		// Here the tick difference is multiplied before dividing; at frequency 10,000,000, 12,345
		// ticks give 1234 microseconds.
		var time = (count - lastCount) * multiplier / frequency;

		lastCount = count;

		return time;
	}
}
}
