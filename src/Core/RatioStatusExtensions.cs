/*
 * Turns a crop ratio setting into display text: localized words for the named ratios, and fixed "a
 * : b" text for the common ones.
 */
using System.Globalization;

namespace Zalvovex.Core
{
	public static class RatioStatusExtensions
	{
		public static string GetString(this RatioType ratioStatus, double customA, double customB)
		{
			switch (ratioStatus)
			{
				case RatioType.Rfree:
					return Tool.GetStr("Free");

				case RatioType.R11:
					return "1 : 1";

				case RatioType.R1618:
					return Tool.GetStr("GoldenRectangle");

				case RatioType.RpaperA4:
					return Tool.GetStr("A4Paper");

				case RatioType.R32:
					return "3 : 2";

				case RatioType.R43:
					return "4 : 3";

				case RatioType.R169:
					return "16 : 9";

				// Every value not listed falls back to the custom pair, formatted with the
				// invariant culture; for example, 5 and 2.5 give "5 : 2.5".
				default:
					return customA.ToString(CultureInfo.InvariantCulture) + " : " + customB.ToString(CultureInfo.InvariantCulture);
			}
		}
	}
}
