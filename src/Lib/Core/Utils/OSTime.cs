using UnityEngine;

namespace Lib.Core.Utils {
	/// <summary>
	/// This class returns the number of milliseconds since 00:00:00 UTC on January 1, 1970
	/// </summary>
	public static class OSTime {
		static readonly System.DateTime StartOfEpoch = new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

		/// <summary>
		/// Returns the current time in milliseconds since 00:00:00 UTC on January 1, 1970.
		/// </summary>
		public static ulong GetTicks() {
			// The cast truncates fractional milliseconds. The epoch field is UTC, so both operands
			// of the subtraction are UTC.
			return (ulong)(System.DateTime.UtcNow - StartOfEpoch).TotalMilliseconds;
		}

		/// <summary>
		/// Get UTC (Coordinated Universal Time) in seconds.
		/// </summary>
		public static long GetUTCTime() {
			// DateTime subtraction ignores Kind, so Now is converted to UTC first; the cast
			// truncates toward zero.
			System.TimeSpan ts =  System.DateTime.Now.ToUniversalTime()-new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
			return (long)ts.TotalSeconds;
		}

		/// <summary>
		/// Get UTC (Coordinated Universal Time) in milliseconds.
		/// </summary>
		public static long GetUTCTimeMilli() {
			System.TimeSpan ts =  System.DateTime.Now.ToUniversalTime()-new System.DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
			return (long)ts.TotalMilliseconds;
		}
	}
}
