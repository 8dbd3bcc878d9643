/*
 * Formats an integer as a bracketed tag, so 12 gives "[GMST 12]", ignoring valueOnLeft.
 */
namespace App;

public static class SystemMetricFormatter
{
	public static string FormatSystemMetric(int value, bool valueOnLeft)
	{
		return $"[GMST {value}]";
	}
}
