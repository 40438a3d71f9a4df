using Lib.Engine.GameData;

namespace Game.Controllers
{
	// The basic facts and the extra information of an alliance in one answer
	// ("full <allianceId> name|tag|public|creationTime|members|rank|description").
	public class AllianceInfoFull
	{
		public AllianceInfoBasic mBasic;
		private AllianceInfoExtra mExtra;

		public AllianceInfoFull(string name, string tag, bool pub, int creationTime, int members, int rank, string description)
		{
			mBasic = new AllianceInfoBasic(name, tag, pub, creationTime, members, rank);
			mExtra = new AllianceInfoExtra(description);
		}

		public static void WriteDefaultsToContext(Context context)
		{
			AllianceInfoBasic.WriteDefaultsToContext(context);
			AllianceInfoExtra.WriteDefaultsToContext(context);
		}

		public void WriteToContext(Context context)
		{
			mBasic.WriteToContext(context);
			mExtra.WriteToContext(context);
		}
	}
}
