using System.Diagnostics;

namespace Communications
{
	public abstract class CommsClock
	{
		/// <summary>
		/// Millisecond time source; the abstract form lets tests set time by hand.
		/// </summary>
		public abstract double nowMillisec();
	}

	public class CommsClockActual : CommsClock
	{
		override
		public double nowMillisec()
		{
			// Raw ticks scaled by the timer's own tick rate, whatever it is.
			return Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
		}
	}

	public class CommsClockTest : CommsClock
	{
		double now_;

		override
		public double nowMillisec()
		{
			return now_;
		}

		public void setNow(double val)
		{
			now_ = val;
		}
	}
}
