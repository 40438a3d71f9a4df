/*
 * Holds inspector settings for a test context root: an SOS host, port and timeout with a refresh
 * interval, context logging options, and a JSON data root path plus inline JSON text.
 */
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Logging;

namespace Lib.Engine.Components.TestContext
{
    public class TestContextRootComponent : MonoBehaviour
    {
        private readonly char[] SPLIT_CHARACTERS = new char[] { '/', '\\' };

        private static Logger log = Log.GetLoggerForClass(typeof(TestContextRootComponent));

        public bool EnableSOS;
        public float TimeBetweenRefresh = 1.0f;

        public string SOSHost = "127.0.0.1";
        public int SOSPort = 4444;
        public int SOSTimeout = 60;

        public bool LogContext;
        public string LogContextPath = string.Empty;

        public string JSONDataRootPath = string.Empty;

        [Multiline(10)]
	    public string JSONData = string.Empty;
    }
}
