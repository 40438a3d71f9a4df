using System.Collections.Generic;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game
{
	/// <summary>
	/// Loads a list of data urls ahead of use (through DataManager, which caches them) and calls back once all have arrived.
	/// </summary>
	public class Preloader
	{
		private static Logger log = Log.GetLoggerForClass(typeof(Preloader));

		private Call mOnDone;
		private int mPending;

		public void Init(Call onDone, List<string> urls)
		{
			mOnDone = onDone;
			mPending = urls != null ? urls.Count : 0;
			if (mPending == 0)
			{
				Finish();
				return;
			}
			List<string> toLoad = new List<string>(urls);
			for (int i = 0; i < toLoad.Count; i++)
			{
				Singleton<DataManager>.Inst.Load<string>(toLoad[i], OnLoaded, toLoad[i]);
			}
		}

		private void OnLoaded(object data, string url)
		{
			if (data == null)
			{
				log.Warn("preload of [", url, "] found nothing");
			}
			mPending--;
			if (mPending == 0)
			{
				Finish();
			}
		}

		private void Finish()
		{
			if (mOnDone != null)
			{
				Call done = mOnDone;
				mOnDone = null;
				done.Process();
			}
		}
	}
}
