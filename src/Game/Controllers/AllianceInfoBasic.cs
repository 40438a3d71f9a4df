using Lib.Engine.GameData;

namespace Game.Controllers
{
	// The public facts of an alliance, as the alliance manager answers "get_basic"
	// ("basic <allianceId> name|tag|public|creationTime|members|rank"), for invite rows and info popups.
	public class AllianceInfoBasic
	{
		private string mName;
		private string mTag;
		public bool mPublic;
		private int mCreationTime;
		private int mMembers;
		public int mRank;

		public AllianceInfoBasic(string name, string tag, bool pub, int creationTime, int members, int rank)
		{
			mName = name;
			mTag = tag;
			mPublic = pub;
			mCreationTime = creationTime;
			mMembers = members;
			mRank = rank;
		}

		// what a row shows while the answer is outstanding, or for an alliance that does not exist
		public static void WriteDefaultsToContext(Context context)
		{
			context["name"] = string.Empty;
			context["tag"] = string.Empty;
			context["public"] = 0;
			context["creationTime"] = 0;
			context["members"] = 0;
			context["rank"] = 0;
		}

		public void WriteToContext(Context context)
		{
			context["name"] = mName;
			context["tag"] = mTag;
			context["public"] = mPublic ? 1 : 0;
			context["creationTime"] = mCreationTime;
			context["members"] = mMembers;
			context["rank"] = mRank;
		}
	}
}
