using Lib.Engine.GameData;

namespace Game.Controllers
{
	// What the alliance manager adds to the basic facts ("extra <allianceId> <description>"): the
	// alliance's description.
	public class AllianceInfoExtra
	{
		private string mDescription;

		public AllianceInfoExtra(string description)
		{
			mDescription = description;
		}

		public static void WriteDefaultsToContext(Context context)
		{
			context["description"] = string.Empty;
		}

		public void WriteToContext(Context context)
		{
			context["description"] = mDescription;
		}
	}
}
