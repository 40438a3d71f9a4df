/*
 * A plain container wrapping one friends data object, which stays null until assigned.
 */
using Lib.Core;
using Lib.Core.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Game.Descriptor.Framework
{
    public class FrameworkFriendsFullDescr : TaldevexObject
    {
        public FrameworkFriendsDescr friends;

        public FrameworkFriendsFullDescr()
        {
        }
    }
}
