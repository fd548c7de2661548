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
			// Divides raw ticks by 10000, which gives milliseconds only when the tick rate is 10
			// MHz.
			return Stopwatch.GetTimestamp() / 10000.0;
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
