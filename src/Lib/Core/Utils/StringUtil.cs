/*
 * Formats numbers, times and names into display strings, and also provides a few string,
 * integer-array and MD5 helpers. ProcessTextFormat is the entry point for format codes: it walks
 * the code string one character at a time and passes the text through the matching helper, so
 * codes chain. Many helpers build their result in one shared static StringBuilder reached through
 * EmptyStringBuilder, which is cleared on each access, so each result must be turned into a string
 * before the next helper runs. Time helpers split a second count into days, hours, minutes and
 * seconds and label them with static suffixes that ProcessLocalisedTimeValues can replace with
 * localised text.
 */
using System;
using System.Text;
using System.Linq;
using Game;
using Game.Utils;

namespace Lib.Core.Utils
{
    public static class StringUtil
    {
        /// <summary>
        /// Capacity starts at 4096 characters; appending past the 32768 maximum makes StringBuilder
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        public static StringBuilder SharedStringBuilder = new StringBuilder(4096, 32768); // Max allocated for string builder, must be >= capacity, is exclusive.

        /// <summary>
        /// Returns the one shared builder with its length reset to 0, so any text built through an
        /// earlier get and not yet turned into a string is wiped; callers must call ToString before
        /// the next use of this property.
        /// </summary>
        public static StringBuilder EmptyStringBuilder
        {
            get
            {
                var sb = SharedStringBuilder;
                sb.Length = 0;
                return sb;
            }
        }

        /// <summary>
        /// Indexed by the last decimal digit of the value; 11 to 13 are handled separately in
        /// FormatNumberOrdinal.
        /// </summary>
        private static readonly string[] NUMBER_ORDINAL_SUFFIXES = { "th", "st", "nd", "rd", "th", "th", "th", "th", "th", "th" };
        /// <summary>
        /// The index equals the value, so 0 maps to an empty string and only 0 to 10 are covered.
        /// </summary>
        private static readonly string[] ROMAN_NUMERALS = { string.Empty, "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

        /// <summary>
        /// Seconds per minute, hour and day, used to split a second count into units.
        /// </summary>
        private const int MINUTES = 60;
        private const int HOURS = 60 * MINUTES;
        private const int DAYS = 24 * HOURS;

        /// <summary>
        /// Unit suffixes default to these literals until ProcessLocalisedTimeValues replaces them
        /// with localised text.
        /// </summary>
        private static string mSecShort = "s";
        private static string mMinShort = "m";
        private static string mHourShort = "h";
        private static string mDayShort = "d";

        private static string mInfinity = "Infinity";

        /// <summary>
        /// Every later time format reads these fields, so text formatted before this call keeps the
        /// default suffixes.
        /// </summary>
        public static void ProcessLocalisedTimeValues()
        {
            mSecShort = Lib.Engine.GameData.Context.Root.Process("[/s.seconds_short]");
            mMinShort = Lib.Engine.GameData.Context.Root.Process("[/s.minutes_short]");
            mHourShort = Lib.Engine.GameData.Context.Root.Process("[/s.hours_short]");
            mDayShort = Lib.Engine.GameData.Context.Root.Process("[/s.days_short]");
            mInfinity = Lib.Engine.GameData.Context.Root.Process("[/s.infinity]");
        }

        /// <summary>
        /// Returns the text after the first 'E', minus the single character that follows it, up to
        /// any second 'E'; for example "tE=0" splits into "t" and "=0", and the result is "0".
        /// </summary>
        public static string ExtractDefaultValue(string format)
        {
            string[] parts = format.Split('E');
            if (parts.Length == 1)
            {
                // no 'E' marker found
                return null;
            }
            else
            {
                return parts[1].Substring(1);
            }
        }

        public static string FormatNumberOrdinal(string text)
        {
            int value;
            // Commas are removed only for parsing, and the suffix is appended to the original
            // text. So "1,012" parses as 1012, 1012 % 100 is 12, and the result is "1,012th".
            if (int.TryParse(text.Replace(",", string.Empty), out value))
            {
                // 11, 12 and 13 (and 111, 212 and so on) take "th" even though their last digit
                // would pick "st", "nd" or "rd".
                if (value % 100 >= 11 && value % 100 <= 13)
                {
                    return text + "th";
                }
                else
                {
                    // For example, 22 gives index 2 and "nd", and 40 gives index 0 and "th".
                    var suffixIndex = value % 10;
                    return text + NUMBER_ORDINAL_SUFFIXES[suffixIndex];
                }
            }
            return text;
        }

        public static string FormatRomanNumeralStr(string text)
        {
            int value;

            // Text that is not an integer, or is 11 or more, is returned unchanged.
            if (text != null && text.Length > 0 && int.TryParse(text, out value) && ((int)value) < ROMAN_NUMERALS.Length)
            {
                return ROMAN_NUMERALS[(int)value];
            }

            return text;
        }

        public static string FormatUnitConversionFactor(string text, float conversionFactor)
        {
            float floatVal;
            if (float.TryParse(text, out floatVal))
            {
                // The product is truncated toward zero, so "2.5" with factor 3 gives 7.5 and then
                // "7".
                return ((int) (floatVal * conversionFactor)).ToString();
            }

            return text;
        }

        public static string FormatTimeMilli(float time)
        {
            float t = UnityEngine.Mathf.Floor(time);
            // The fractional second becomes whole milliseconds by truncation, so 65.25 gives 250;
            // this is appended after the FormatTimeBuilder text for 65 seconds.
            int mili = (int)((time-t)*1000);
            return FormatTimeBuilder((int)time, EmptyStringBuilder).Append(mili).Append(mMinShort).ToString();
        }

        public static string FormatTime(int time)
        {
            return FormatTimeBuilder(time, EmptyStringBuilder).ToString();
        }

        public static string AddFontColour(string text, string fontColor)
        {
            // Uses the shared builder, so the wrapped string is built and returned in one
            // expression.
            return EmptyStringBuilder.Append("<font color = '").Append(fontColor).Append("'>").Append(text).Append("</font>").ToString();
        }


        /// <summary>
        /// Appends to the caller's builder without clearing it. For example, 3723 gives "1h 02m
        /// 03s" and 45 gives "45s". 86405 gives "1d 00m 05s", because zero hours are skipped but
        /// minutes still appear once a larger unit exists.
        /// </summary>
        public static StringBuilder FormatTimeBuilder(int time, StringBuilder builder)
        {
            // Each step takes the whole units of the largest size and leaves the remainder for the
            // next step.
            int days = time / DAYS;
            time -= days * DAYS;
            int hours = time / HOURS;
            time -= hours * HOURS;
            int minutes = time / MINUTES;
            time -= minutes * MINUTES;
            int seconds = time;

            if (days > 0)
            {
                builder.Append(days).Append(mDayShort).Append(" ");
            }

            if (hours > 0)
            {
                builder.Append(hours).Append(mHourShort).Append(" ");
            }

            // Minutes are shown whenever any larger unit is shown; they are padded to two digits
            // only next to hours or days.
            if (minutes > 0 || hours > 0 || days > 0)
            {
                if (hours > 0 || days > 0)
                {
                    builder.Append(minutes.ToString("00")).Append(mMinShort).Append(" ");
                }
                else
                {
                    builder.Append(minutes).Append(mMinShort).Append(" ");
                }
            }

            // Seconds are padded to two digits whenever a larger unit comes before them, giving
            // "1m 05s" but "5s".
            if (minutes > 0 || hours > 0 || days > 0)
            {
                builder.Append(seconds.ToString("00")).Append(mSecShort);
            }
            else
            {
                builder.Append(seconds).Append(mSecShort);
            }

            return builder;
        }

        /// <summary>
        /// Appends to the given builder and returns the builder's whole content, so pass an empty
        /// builder. A fixed "00:" is always written first, then minutes and seconds padded to two
        /// digits: 75 gives "00:01:15" and 0 gives "00:00:00".
        /// </summary>
        public static string FormatCombatReplayTimer(int time, StringBuilder builder)
        {
            int minutes = time / MINUTES;
            time -= minutes * MINUTES;
            int seconds = time;
            builder.Append("00:");
            if (minutes > 0)
            {
                if(minutes < 10)
                {
                    builder.Append('0');
                }
                builder.Append(minutes).Append(':');
            }
            else
            {
                builder.Append("00:");
            }

            if (seconds > 0)
            {
                if (seconds < 10)
                {
                    builder.Append('0');
                }
                builder.Append(seconds);
            }else
            {
                builder.Append("00");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Works like FormatCombatReplayTimer but has no leading "00:" and does not pad minutes: 65
        /// gives "1:05", 600 gives "10:00" and 0 gives "0:00".
        /// </summary>
        public static string FormatCombatTimer(int time, StringBuilder builder)
        {
            int minutes = time / MINUTES;
            time -= minutes * MINUTES;
            int seconds = time;
            if (minutes > 0)
            {
                builder.Append(minutes).Append(':');
            }
            else
            {
                builder.Append("0:");
            }

            if(seconds > 0)
            {
                if(seconds < 10)
                {
                    builder.Append('0');
                }
                builder.Append(seconds);
            }else
            {
                builder.Append("00");
            }

            return builder.ToString();
        }

        public static string FormatTimeStr(string text)
        {
            float floatVal;
            if (float.TryParse(text, out floatVal))
            {
                // Rounds to the nearest whole second before splitting into units, so "59.6"
                // becomes 60 and then "1m 00s".
                return FormatTime(UnityEngine.Mathf.RoundToInt(floatVal));
            }

            return text;
        }

        /// <summary>
        /// Shows only the largest non-zero unit, truncated: 7199 seconds gives "1h", 90061 gives
        /// "1d" and 59 gives "59s".
        /// </summary>
        public static string FormatFleetTimeStr(float value)
        {
            var output = EmptyStringBuilder;
            var time = UnityEngine.Mathf.RoundToInt(value);

            int days = time / DAYS;
            if (days > 0)
            {
                return output.Append(days).Append(mDayShort).ToString();
            }

            int hours = time / HOURS;
            if (hours > 0)
            {
                return output.Append(hours).Append(mHourShort).ToString();
            }

            int minutes = time / MINUTES;
            if (minutes > 0)
            {
                return output.Append(minutes).Append(mMinShort).ToString();
            }

            return output.Append(time).Append(mSecShort).ToString();
        }

        /// <summary>
        /// Non-numeric text is returned unchanged.
        /// </summary>
        public static string FormatFleetTimeStr(string text)
        {
            float floatVal;
            if (float.TryParse(text, out floatVal))
            {
                return FormatFleetTimeStr(floatVal);
            }

            return text;
        }

        public static string FormatTimeTwoHighestUnitsStr(string text)
        {
            float floatVal;
            if (float.TryParse(text, out floatVal))
            {
                // -1 marks an unbounded time and yields the localised infinity text.
                if (floatVal == -1f)
                {
                    return mInfinity;
                }
                else
                {
                    var output = EmptyStringBuilder;
                    // Truncates rather than rounds, unlike FormatTimeStr, so 3725.9 becomes 3725
                    // and then "1h 02m".
                    var time = (int) floatVal;

                    int days = time / DAYS;
                    time -= days * DAYS;
                    int hours = time / HOURS;
                    time -= hours * HOURS;
                    int minutes = time / MINUTES;
                    time -= minutes * MINUTES;
                    int seconds = time;

                    if (days > 0)
                    {
                        // When days are present, the lower unit is hours, unpadded; for example
                        // 97200 gives "1d 3h".
                        return output.Append(days).Append(mDayShort).Append(" ").Append(hours).Append(mHourShort).ToString();
                    }

                    if (hours > 0)
                    {
                        return output.Append(hours).Append(mHourShort).Append(" ").Append(minutes.ToString("00")).Append(mMinShort).ToString();
                    }

                    if (minutes > 0)
                    {
                        return output.Append(minutes).Append(mMinShort).Append(" ").Append(seconds.ToString("00")).Append(mSecShort).ToString();
                    }

                    return output.Append(seconds).Append(mSecShort).ToString();
                }
            }

            return text;
        }

        /// <summary>
        /// Splits time the same way as the two-unit version but keeps three units and has no -1
        /// check; 90061 gives "1d 1h 01m", dropping the seconds.
        /// </summary>
        public static string FormatTimeThreeHighestUnitsStr(string text)
        {
            float floatVal;
            if (float.TryParse(text, out floatVal))
            {
                var output = EmptyStringBuilder;
                var time = (int)floatVal;

                int days = time / DAYS;
                time -= days * DAYS;
                int hours = time / HOURS;
                time -= hours * HOURS;
                int minutes = time / MINUTES;
                time -= minutes * MINUTES;
                int seconds = time;

                if (days > 0)
                {
                    return output.Append(days).Append(mDayShort)
                        .Append(" ").Append(hours).Append(mHourShort)
                        .Append(" ").Append(minutes.ToString("00")).Append(mMinShort).ToString();
                }

                if (hours > 0)
                {
                    return output.Append(hours).Append(mHourShort)
                        .Append(" ").Append(minutes.ToString("00")).Append(mMinShort)
                        .Append(" ").Append(seconds.ToString("00")).Append(mSecShort).ToString();
                }

                if (minutes > 0)
                {
                    return output.Append(minutes).Append(mMinShort)
                        .Append(" ").Append(seconds.ToString("00")).Append(mSecShort).ToString();
                }

                return output.Append(seconds).Append(mSecShort).ToString();
            }

            return text;
        }

        public static string FormatPercentageStr(string text)
        {
            float floatVal;
            if (float.TryParse(text, out floatVal))
            {
                // Multiplies by 100 with no rounding and adds no percent sign.
                return (floatVal * 100).ToString();
            }

            return text;
        }

        /// <summary>
        /// Extension method. Empty or whitespace-only text is returned as given; otherwise
        /// float.Parse throws on non-numeric input, unlike the TryParse-based helpers. The "N0"
        /// format groups digits in the configured culture and shows no decimals.
        /// </summary>
        public static string FormatNumberPlacesStr(this string text)
        {
            if (text.Length == 0)
            {
                return text;
            }

            string trimmedText = text.Trim();
            if (trimmedText.Length == 0)
            {
                return text;
            }

            return float.Parse(trimmedText).ToString("N0", Singleton<Config>.Inst.CURRENT_CULTURE);
        }

        public static string FormatNumberStr(string text, int places)
        {
            float floatVal;
            if (float.TryParse(text, out floatVal))
            {
                // No format provider is passed, so the thread's current culture applies. The
                // places value comes from a single digit in ProcessTextFormat.
                return floatVal.ToString("N" + places);
            }

            return text;
        }

        /// <summary>
        /// Cuts text to its first length characters when it is longer; for example "Commander" with
        /// "5" gives "Comma".
        /// </summary>
        public static string FormatTrimStringToLength(string text, string len)
        {
            int length = 20;
            int.TryParse(len, out length);

            if (text.Length > length)
            {
                return text.Substring(0, length);
            }

            return text;
        }
        
        /// <summary>
        /// For values that are not a power of ten, d is the count of digits before the decimal
        /// point, and power shifts the value so that n digits sit left of the point. For 12345 with
        /// n = 3: log10 is about 4.09, d = 5 and power = -2, so 123.45 is ceiled to 124, giving
        /// 12400. For negative input, Ceiling moves toward zero.
        /// </summary>
        public static double RoundUpToSignificantFigures(double num, int n)
        {
            if (num == 0.0)
                return 0.0;

            double d = System.Math.Ceiling(System.Math.Log10(num < 0 ? -num : num));
            int power = n - (int)d;

            double magnitude = System.Math.Pow(10, power);
            double shifted = System.Math.Ceiling(num * magnitude);
            return shifted / magnitude;
        }

        /// <summary>
        /// Works like RoundUpToSignificantFigures but uses Floor, so 12345 with n = 3 gives 12300.
        /// </summary>
        public static double RoundDownToSignificantFigures(double num, int n)
        {
            if (num == 0.0)
                return 0.0;

            double d = System.Math.Ceiling(System.Math.Log10(num < 0 ? -num : num));
            int power = n - (int)d;

            double magnitude = System.Math.Pow(10, power);
            double shifted = System.Math.Floor(num * magnitude);
            return shifted / magnitude;
        }

        /// <summary>
        /// Values under 1000 in magnitude are returned unformatted. Otherwise the number's digits
        /// go into the shared builder, a separator is inserted every three digits from the right,
        /// and the text is cut to three or four characters before a K or M suffix is added.
        /// </summary>
        public static string FormatThreeSigDigits(double n)
        {
            if (System.Math.Abs(n) < 1000)
            {
                return n.ToString();
            }
            
            StringBuilder nStr = EmptyStringBuilder.Append(n);
            int startIndex = 0;
            if(nStr[0] == '-')
            {
                startIndex = 1;
            }

            int lastValidIndex = -1;
            // Inserting from right to left leaves the positions to the left unchanged, and
            // lastValidIndex ends at the leftmost insertion point. For 12300, one insert at 2
            // gives "12.300" (using the culture's separator), length 4 gives "12.3K". For 123000,
            // an insert at 3 and length 3 give "123K". For 9300000, inserts at 4 and 1 give
            // "9.300.000" and then "9.30M".
            for (int i = nStr.Length - 3; i > startIndex; i -= 3)
            {
                nStr.Insert(i, Singleton<Config>.Inst.CURRENT_CULTURE.NumberFormat.CurrencyDecimalSeparator);
                lastValidIndex = i;
            }

            nStr.Length = (lastValidIndex == 3) ? 3 : 4;

            if (System.Math.Abs(n) >= 1000000)
            {
                nStr.Append('M');
            }
            else
            {
                nStr.Append('K');
            }

            return nStr.ToString();
        }
		
        /// <summary>
        /// Underscores become spaces. Format "N12" trims the text to 12 characters, while "N" or
        /// "N0" leave it at full length.
        /// </summary>
        public static string FormatPlayerName(string text, string format="")
        {
            text = text.Replace("_", " ");
            
            string letterFormat; 
            if(format.Length > 1)
            {
                letterFormat = format.Substring(1);
            } else
            {
                letterFormat = "0";
            }

            if(letterFormat == "0")
                return text;
            return FormatTrimStringToLength(text, letterFormat);
        }

        /// <summary>
        /// Applies format codes from left to right, each feeding the next; for example "%.1" turns
        /// "0.25" into "25" and then "25.0". Characters with no case, such as the digits after 'N'
        /// or '-', fall through and are dropped by the shortening at the end of each pass.
        /// </summary>
        public static string ProcessTextFormat(string text, string format)
        {
            while (format.Length > 0)
            {
                switch (format[0])
                {
                    // Uppercase
                    case 'U':
                        text = text.ToUpper(Singleton<Config>.Inst.CURRENT_CULTURE);
                        break;
                    // Convert to Roman numeral
                    case 'L':
                        text = FormatRomanNumeralStr(text);
                        break;
                    case 'G':
                        text = FormatUnitConversionFactor(text, 10.0f);
                        break;
                    case 'g':
                        text = FormatUnitConversionFactor(text, 3.0f);
                        break;
                    // Format as time i.e. 1h 02m 03s
                    case 't':
                        text = FormatTimeStr(text);
                        break;
                    // Format as the most significant unit only i.e. 2d, 5h, 3m, 10s
                    case 'r':
                        text = FormatFleetTimeStr(text);
                        break;
                    // Format as the two most significant units i.e. 10h 01m, 1s
                    case 'c':
                        text = FormatTimeTwoHighestUnitsStr(text);
                        break;
                    // Format as the three most significant units i.e. 1h 02m 03s, 0s
                    case 'v':
                        text = FormatTimeThreeHighestUnitsStr(text);
                        break;
                    // Convert to percentage 0.222 => 22 
                    case '%':
                        text = FormatPercentageStr(text);
                        break;
                    // Format with digit grouping - 100000 => 100,000
                    case ',':
                        text = FormatNumberPlacesStr(text);
                        break;
                    // Format for number ordinal (1st, 2nd, 3rd, etc...)
                    case 'o':
                        text = FormatNumberOrdinal(text);
                        break;
                    // Format for 3 sig digits (9,300,000 => 9.3M, 8,5000 => 8.5K)
                    case 'K':
                        // 'K' rounds down and 'M' rounds up to three significant figures before
                        // compacting; both use double.Parse, so non-numeric text throws.
                        text = FormatThreeSigDigits(RoundDownToSignificantFigures(double.Parse(text), 3));
                        break;
                    case 'M':
                        text = FormatThreeSigDigits(RoundUpToSignificantFigures(double.Parse(text), 3));
                        break;
                    // Trim string to N characters
                    case '-':
                        text = FormatTrimStringToLength(text, format.Substring(1));
                        break;
                    // Flips percentage between 0-1, i.e. 0.3 => 0.7, 0.95 => 0.05
                    case 'i':
                        float floatVal;
                        if (float.TryParse(text, out floatVal))
                        {
                            text = (1f - floatVal).ToString();
                        }
                        break;
                    // Format player name
                    case 'N':
                        text = FormatPlayerName(text, format);
                        break;
                    // Number of decimal places
                    case '.':
                        // Reads only the single character after '.', so at most nine places are
                        // possible; the extra Substring consumes that digit.
                        string count = format[1].ToString();
                        text = FormatNumberStr(text, int.Parse(count));
                        format = format.Substring(1);
                        break;
                    // Replaces symbols, "RXY" means replace X with Y
                    case 'R': 
                        // Consumes the two characters after 'R' as the search and replacement
                        // characters; for example "R_-" turns underscores into hyphens.
                        text = text.Replace(format[1], format[2]);
                        format = format.Substring(2);
                        break;
                    // 'E' changes nothing here; ExtractDefaultValue reads the text after it.
                    case 'E':
                        break;
                    case 'a':
                        text = System.Math.Abs(float.Parse(text)).ToString();
                        break;
                    case 'f':
                        // Keeps only the text before the first space, so "12 ships" gives "12".
                        text = text.Split(' ')[0];
                        break;
                }

                format = format.Substring(1);
            }

            return text;
        }

        /// <summary>
        /// Optional profanity filtering runs first, then each NGUI replacement string is swapped
        /// for its html form, in list order.
        /// </summary>
        public static string SanitiseUserStringForDisplay(string str, bool filterProfanity = true)
        {
            if(filterProfanity)
			    str = ProfanityFilter.Inst.FilterMessage(str);

            foreach (var replacement in NGUIText.htmlCodeReplacements)
            {
                str = str.Replace(replacement.replacementStr, replacement.html);
            }
            
            return str;
        }

        /// <summary>
        /// Applies the same list in the opposite direction, turning each html form back into its
        /// replacement string.
        /// </summary>
        public static string UnsanitiseString(this string str)
        {
            foreach (var replacement in NGUIText.htmlCodeReplacements)
            {
                str = str.Replace(replacement.html, replacement.replacementStr);
            }

            return str;
        }

        /// <summary>
        /// Splits on commas only; Convert.ToInt32 throws on any piece that is not an integer,
        /// including the empty piece produced by the input "".
        /// </summary>
        public static int[] StringToIntArray(string str)
        {
            return (from n in str.Split(',')
                    select System.Convert.ToInt32(n)).ToArray<int>();
        }

        /// <summary>
        /// Every value, including the last, is followed by ", ", so [1, 2] becomes "1, 2, ".
        /// </summary>
        public static string IntArrayToString(int[] data)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i]);
                sb.Append(", ");
            }

            return sb.ToString();
        }

        /// <summary>
        /// If start is absent, IndexOf gives -1, so startIndex is 0 and the result runs from the
        /// beginning; if end is absent, input is returned whole. For example "a[b]c" with '[' and
        /// ']' gives "b".
        /// </summary>
        public static string ExtractStringBetweenChars(string input, char start, char end)
        {
            int startIndex = input.IndexOf(start) + 1;
            int endIndex = input.IndexOf(end);

            if (startIndex >= 0 && endIndex >= 0)
                return input.Substring(startIndex, endIndex - startIndex);

            return input;
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the string.
        /// </summary>
        public static string ToMd5String(string data)
        {
            byte[] byteString = new System.Text.UTF8Encoding().GetBytes(data);
            return ToMd5String(byteString);
        }

        public static byte[] ToMd5(byte[] bytes)
        {
            var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            return md5.ComputeHash(bytes);
        }

        /// <summary>
        /// BitConverter gives upper-case hex pairs joined by '-'; the dashes are stripped, leaving
        /// 32 hex characters.
        /// </summary>
        public static string ToMd5String(byte[] bytes)
        {
            bytes = ToMd5(bytes);
            string str = System.BitConverter.ToString(bytes);
            return new string(str.Where(c => c != '-').ToArray());
        }
    }
}
