/*
 * Numeric helpers: clamping a double into a range, and writing byte counts with a 1024-based unit
 * suffix.
 */
using System;

namespace FTPRush
{
	public static class DoubleExtensions
	{
		/// <summary>
		/// If min exceeds max, the result is always max.
		/// </summary>
		public static double Clamp(this double self, double min, double max)
		{
			return Math.Min(max, Math.Max(self, min));
		}

        public static string FormatBytes(this long val)
        {
            return FormatBytes((double)val);
        }

        public static string FormatBytes(this int val)
        {
            return FormatBytes((double)val);
        }

        public static string FormatBytes(this double val)
        {
            String[] suffixes = { " B", "KB", "MB", "GB", "TB" };
            int i = 0;
            // Divides by 1024 until under 1024 or at TB, so 1536 gives "1.50 KB" and anything past
            // TB stays in TB.
            for (; (i + 1 < suffixes.Length && val >= 1024); ++i, val /= 1024) ;
            return string.Format("{0:0.00} {1}", val, suffixes[i]);
        }
    }
}
