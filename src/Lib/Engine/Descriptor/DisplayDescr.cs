using Newtonsoft.Json;
using Lib.Core.Data;

namespace Lib.Engine.Descriptor
{
	// display descriptors, a collection descriptor for all derived visual scene components
	public class DisplayDescr : Descr
	{
		public string KeyframerName; // for spine and other animated displays.

        public DisplayDescr( ) : base() {}

		public override void Serialize(ISerializer serializer)
        {
			base.Serialize(serializer);

 			// Read after the base fields; this order must match the stored data.
 			KeyframerName = serializer.SerializeString(KeyframerName);
		}
	}
}
