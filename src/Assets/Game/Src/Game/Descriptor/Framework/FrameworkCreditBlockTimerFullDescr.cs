/*
 * Holds a response made of an error code together with a credit block timer data object.
 */
using Lib.Core;
using Lib.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Assets.Game.Src.Game.Descriptor.Framework
{
    public class FrameworkCreditBlockTimerFullDescr : TaldevexObject
    {
        public int error;
        public FrameworkCreditBlockTimerDataDescr timer_data;
    }
}
