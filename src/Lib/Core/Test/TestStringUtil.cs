/*
 * Editor-only checks of StringUtil with fixed inputs. Testing.Assert logs an error for each
 * mismatch instead of throwing, so the later checks still run. The expectations show the formats
 * relied on: "o" adds ordinal suffixes and leaves non-numbers unchanged, "U" upper-cases, "N"
 * turns underscores into spaces, a trailing number such as "N20" limits the length to 20
 * characters, and codes can combine, as in "UN6".
 */
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Core.Test;

namespace Lib.Core.Test
{
    class TestStringUtil : Testing
    {
        /// <summary>
        /// Calls to Run are removed at compile time unless UNITY_EDITOR is defined; the method body
        /// itself still compiles.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void Run()
        {
            Assert("blah", delegate() { return StringUtil.ExtractDefaultValue("XYZE=blah"); });

            Assert("5th", delegate() { return StringUtil.ProcessTextFormat("5", "o"); });
            Assert("1st", delegate() { return StringUtil.ProcessTextFormat("1", "o"); });
            Assert("3rd", delegate() { return StringUtil.ProcessTextFormat("3", "o"); });
            Assert("xx", delegate() { return StringUtil.ProcessTextFormat("xx", "o"); });

            Assert("BLAH", delegate() { return StringUtil.ProcessTextFormat("bLaH", "U"); });
           

            Assert("Jane Doe", delegate() { return StringUtil.ProcessTextFormat("Jane_Doe", "N"); });

            Assert("Really Frigging Long Name", delegate() { return StringUtil.ProcessTextFormat("Really_Frigging_Long_Name", "N"); });
            Assert("Really Frigging Long", delegate() { return StringUtil.ProcessTextFormat("Really_Frigging_Long_Name", "N20"); });

            Assert("REALLY", delegate() { return StringUtil.ProcessTextFormat("Really_Frigging_Long_Name", "UN6"); });
            
        }

    }

    class Testing
    {
        static protected Logging.Logger log = Logging.Log.GetLoggerForClass(typeof(Testing));

        protected static void Assert<T>(T expected, Func<object> func)
        {
            // T is inferred from expected, here string; if func returns another type, the cast
            // throws InvalidCastException and ends Run.
            T actual = (T)func();
            // The default comparer compares strings by value, so equal text passes even when the
            // string instances differ.
            if (!EqualityComparer<T>.Default.Equals(expected,actual))
            {
                log.Error("assertion failure, expected [", expected, "] but got [", actual, "]");
            }
        }

    }
}
