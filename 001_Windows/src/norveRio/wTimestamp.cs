/*
 * Measures elapsed time with a Stopwatch started at construction. It gives totals since then and
 * deltas since the previous delta reading, in microseconds or milliseconds. getDelta and
 * getCurrentAndDelta share lastCount, so a call to either moves the reference point for the other.
 * Time holds a pair of readings together with the unit used to format them.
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

			/// <summary>
			/// Formats hours:minutes:seconds followed by sub-second parts, and hours do not wrap at
			/// 24. Example: 3,723,004,005 µs gives "01:02:03.004.005". Any other multiplier gives
			/// an empty string.
			/// </summary>
			public string toStringCurrentTime()
			{
				ulong t;
				switch (multiplier)
				{
					case 1000000:
						t = currentTime;
						return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}.{4:D3}", t / 1000000 / 3600, t / 1000000 / 60 % 60, t / 1000000 % 60, t / 1000 % 1000, t % 1000);
					case 1000:
						t = currentTime;
						return string.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}", t / 1000 / 3600, t / 1000 / 60 % 60, t / 1000 % 60, t % 1000);
					default:
						return "";
				}
			}

			public string toStringDeltaTime()
			{
				ulong t;
				switch (multiplier)
				{
					case 1000000:
						t = deltaTime;
						// Example: a deltaTime of 1,234,567 µs gives "0001.234.567".
						return string.Format("{0:D4}.{1:D3}.{2:D3}", t / 1000000, t / 1000 % 1000, t % 1000);
					case 1000:
						t = deltaTime;
						return string.Format("{0:D4}.{1:D3}", t / 1000, t % 1000);
					default:
						return "";
				}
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
			ulong currentCount = (ulong)stopwatch.ElapsedTicks;
			Time time = new()
			{
				currentTime = scaleTicks(currentCount - initCount, multiplier),
				deltaTime = ((currentCount - lastCount) * multiplier) / frequency,
				multiplier = multiplier
			};
			lastCount = currentCount;
			return time;
		}

		private ulong scaleTicks(ulong ticks, uint multiplier)
		{
			// Scales whole seconds and the leftover ticks separately, so the multiplication stays
			// small for long runs. Example at 10,000,000 ticks per second, 25,000,000 ticks to µs:
			// 2 × 1,000,000 + 5,000,000 × 1,000,000 / 10,000,000 = 2,500,000.
			return ticks / frequency * multiplier + ticks % frequency * multiplier / frequency;
		}

		private ulong getCurrent(uint multiplier)
		{
			return scaleTicks((ulong)stopwatch.ElapsedTicks - initCount, multiplier);
		}

		private ulong getDelta(uint multiplier)
		{
			ulong currentCount = (ulong)stopwatch.ElapsedTicks;
			// Multiplies before dividing, so a short delta keeps its fraction of a second instead
			// of rounding to zero.
			ulong t = ((currentCount - lastCount) * multiplier) / frequency;
			lastCount = currentCount;
			return t;
		}
	}
}
