/*
 * Checks how StringUtil turns numbers into display text, both through "[key:codes]" bindings
 * processed by the global data context and through direct calls. Unit names are static, so each
 * test sets them with SetUnits, and Dispose restores the defaults after every test.
 */
using System;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Xunit;

namespace Game.Tests
{
	// StringUtil keeps the unit names in statics and shares one StringBuilder, and the data context is global: one at a time.
	[Collection("Engine")]
	public class StringUtilTests : IDisposable
	{
		public void Dispose()
		{
			// xUnit calls Dispose even when an assertion fails, so localised units never carry
			// over into the next test.
			SetUnits("s", "m", "h", "d", "Infinity");
		}

		private static void SetUnits(string sec, string min, string hour, string day, string infinity)
		{
			Context.Root["s.seconds_short"] = sec;
			Context.Root["s.minutes_short"] = min;
			Context.Root["s.hours_short"] = hour;
			Context.Root["s.days_short"] = day;
			Context.Root["s.infinity"] = infinity;
			// Runs after all five writes, so the recomputed time strings pick up every new unit
			// name.
			StringUtil.ProcessLocalisedTimeValues();
		}

		// UI text binds "[key:codes]"; the context hands the value and the codes to StringUtil.ProcessTextFormat.
		[Theory]
		[InlineData("t", "59", "59s")]
		[InlineData("t", "3725", "1h 02m 05s")]
		[InlineData("t", "90061", "1d 1h 01m 01s")]
		[InlineData("r", "7300", "2h")]
		[InlineData("c", "3725", "1h 02m")]
		[InlineData("c", "-1", "Infinity")]
		[InlineData("v", "90061", "1d 1h 01m")]
		[InlineData("o", "1", "1st")]
		[InlineData("o", "113", "113th")]
		[InlineData("o", "23", "23rd")]
		[InlineData(",o", "1234561", "1,234,561st")]
		[InlineData("L", "4", "IV")]
		[InlineData("%", "0.25", "25")]
		[InlineData("K", "1234567", "1.23M")]
		[InlineData("M", "1234567", "1.24M")]
		[InlineData("K", "85000", "85.0K")]
		[InlineData("K", "999", "999")]
		[InlineData(".2", "3.14159", "3.14")]
		[InlineData("R.,", "3.5", "3,5")]
		[InlineData("-5", "abcdefgh", "abcde")]
		[InlineData("t", "soon", "soon")]
		public void BoundValuesAreFormattedByTheirCodes(string codes, string value, string expected)
		{
			SetUnits("s", "m", "h", "d", "Infinity");
			Context.Root["test.value"] = value;

			// The angle brackets check that text around the binding passes through unchanged.
			Assert.Equal("<" + expected + ">", Context.Root.Process("<[test.value:" + codes + "]>"));
		}

		// RootView.OnDataReady calls ProcessLocalisedTimeValues once the game text is in the context ("s.*").
		[Fact]
		public void TimeStringsUseTheLocalisedUnitNames()
		{
			SetUnits("sek", "min", "t", "d", "uendelig");

			// 3725 seconds is 1 hour, 2 minutes and 5 seconds, and minutes and seconds are padded
			// to two digits.
			Assert.Equal("1t 02min 05sek", StringUtil.FormatTime(3725));
			// Three days and five seconds shows only "3d".
			Assert.Equal("3d", StringUtil.FormatFleetTimeStr(3 * 86400 + 5));
			Assert.Equal("uendelig", StringUtil.FormatTimeTwoHighestUnitsStr("-1"));
		}

		[Theory]
		[InlineData(0, "0:00")]
		[InlineData(65, "1:05")]
		[InlineData(600, "10:00")]
		public void CombatTimerShowsMinutesAndSeconds(int seconds, string expected)
		{
			// Each case passes a new StringBuilder, so no text carries over between calls.
			Assert.Equal(expected, StringUtil.FormatCombatTimer(seconds, new System.Text.StringBuilder()));
		}
	}
}
