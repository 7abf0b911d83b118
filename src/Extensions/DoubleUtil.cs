namespace Resto.Front.Api.LogisticsConnectorPlugin.Extensions
{
	using System;

	public static class DoubleUtil
	{
		/// <summary>
		/// Check if value1 greater than value2, methods will analogically return false if values is equal.
		/// </summary>
		public static bool GreaterThan(this double value1, double value2)
		{
			return (value1 > value2) && !AreClose(value1, value2);
		}

		/// <summary>
		/// Check if value1 lesser than value2, methods will analogically return false if values is equal.
		/// </summary>
		public static bool LessThan(this double value1, double value2)
		{
			return (value1 < value2) && !AreClose(value1, value2);
		}

		public static int Ceiling(this double d)
		{
			int value = (int) Math.Ceiling(d);
			// E.g. 2.0000000000000004 ceils to 3 but is close to 2, giving 2.
			return AreClose(d, value - 1) ? value - 1 : value;
		}

		public static int Floor(this double d)
		{
			int value = (int) Math.Floor(d);
			return AreClose(d, value + 1) ? value + 1 : value;
		}

		public static int Round(this double d)
		{
			int value = (int) Math.Round(d);
			// Math.Round sends halves to even; here halves go up: 2.5 gives 2, then 3.
			return AreClose(d, value + 0.5) ? value + 1 : value;
		}

		public static bool AreClose(double value1, double value2)
		{
			//in case they are Infinities (then epsilon check does not work)
			if (value1 == value2)
				return true;
			// The +10 keeps tolerance nonzero near zero: 1 vs 1+1e-16 gives eps ≈ 2.7e-15, so
			// close.
			double eps = (Math.Abs(value1) + Math.Abs(value2) + 10.0) * 2.2204460492503131E-16;
			double difference = value1 - value2;
			return -eps < difference && eps > difference;
		}
	}
}
