/*
 * Assertion helpers that report problems instead of stopping execution. A failed Assert, or any
 * Break, builds a message and sends it through the logger's RemoteGameError. The counter is static
 * and never reset, so only the first three reports are sent and later ones are dropped without
 * notice.
 */
using Lib.Core.Logging;
using System.Text;

namespace Lib.Core.Utils
{
    public static class DebugUtils
    {
        private static Logger log = Log.GetLoggerForClass(typeof(DebugUtils));

        private static int NumRemotelyLoggedAsserts;

        public static void Assert(bool expression)
        {
            if (!expression)
            {
                // Without a message argument, the fixed text "Assertion failed!" is reported.
                ThrowError("Assertion failed!");
            }
        }

        public static void Assert(bool expression, object message, params object[] rest)
        {
            if (!expression)
            {
                ThrowError("Assertion failed: ", message, rest);
            }
        }

        public static void Break(object message, params object[] rest)
        {
            ThrowError("DebugBreak: ", message, rest);
        }

        private static void ThrowError(string initialMessage, object message = null, object[] rest = null)
        {
            if (message != null)
            {
                // Parts are joined with no separators. Example: Assert(false, "hp=", 5) reports
                // "Assertion failed: hp=5".
                var sb = new StringBuilder(initialMessage);
                sb.Append(message);
                foreach (var v in rest)
                {
                    sb.Append(v);
                }

                initialMessage = sb.ToString();
            }

            // Caps remote reports at three per run, so a failure that repeats every frame cannot
            // flood remote logging.
            if (NumRemotelyLoggedAsserts < 3)
            {
                NumRemotelyLoggedAsserts++;
                log.RemoteGameError("GAME.ASSERT", initialMessage);
            }
        }
    }
}
