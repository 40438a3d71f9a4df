/*
 * A plain container pairing an error code with a top-up data object.
 */
using Lib.Core;
using Lib.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Assets.Game.Src.Game.Descriptor.Framework;

namespace Game.Descriptor.Framework
{
    public class FrameworkTopupFullDescr : TaldevexObject
    {
        public int error;
        public FrameworkTopupDataDescr topup_data;
    }
}
