/*
 * Tracks when the feed was last read by parsing the "lastRead" property string into a long.
 */
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Game.Controllers.Base
{
	public class BaseFeedController : BaseObjectController
	{
		public long LastReadTime {get; private set;}
		
		public override void OnBasePropertySet (string name, object value)
		{
			base.OnBasePropertySet (name, value);
			
			if (name == "lastRead")
			{
				LastReadTime = long.Parse((string)value);
			}
		}
	}
}
