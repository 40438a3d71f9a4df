using System;
using System.Collections.Generic;

namespace Lib.Core.Data
{
	/// <summary>
	/// Keeps the live RealtimeParameters so that Update can refresh them all once a frame.
	/// </summary>
	public abstract class RealtimeParametersBase : IDisposable
	{
		private static List<RealtimeParametersBase> sLive = new List<RealtimeParametersBase>();

		protected RealtimeParametersBase()
		{
			sLive.Add(this);
		}

		/// <summary>
		/// Reloads every parameter set whose component went away (scene change, prefab reload).
		/// </summary>
		public static void Update()
		{
			for (int i = 0; i < sLive.Count; i++)
			{
				sLive[i].Refresh();
			}
		}

		protected abstract void Refresh();

		public virtual void Dispose()
		{
			sLive.Remove(this);
		}
	}
}
