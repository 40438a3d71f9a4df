/*
 * Loads a parameter component of type T from a Resources prefab, falling back to a new component
 * on a created GameObject, and registers through the base constructor so the static Update calls
 * Refresh each frame.
 */
using Lib.Core.Logging;
using Lib.Engine.Params;
using UnityEngine;

namespace Lib.Core.Data
{
	/// <summary>
	/// A parameter component read from a prefab in Resources. Without the prefab the parameters are a fresh component with its defaults.
	/// </summary>
	public class RealtimeParameters<T> : RealtimeParametersBase where T : ParamsBase
	{
		private static Logger log = Log.GetLoggerForClass(typeof(RealtimeParameters<T>));

		private string mPath;
		private T mData;
		private GameObject mOwnedObject;

		public RealtimeParameters(string path) : base()
		{
			mPath = path;
			Load();
		}

		public T Data
		{
			get { return mData; }
		}

		protected override void Refresh()
		{
			// A destroyed Unity component compares equal to null, so Refresh reloads once the
			// prefab's component is gone.
			if (mData == null)
			{
				Load();
			}
		}

		private void Load()
		{
			GameObject prefab = Resources.Load(mPath) as GameObject;
			if (prefab != null)
			{
				mData = prefab.GetComponent<T>();
			}
			if (mData == null)
			{
				log.Warn("no parameters prefab [", mPath, "], using the defaults of ", typeof(T).Name);
				// Dispose destroys only this created object, not a component taken from the
				// prefab.
				mOwnedObject = new GameObject(mPath);
				mData = mOwnedObject.AddComponent<T>();
			}
			mData.Url = mPath;
		}

		public override void Dispose()
		{
			if (mOwnedObject != null)
			{
				Object.Destroy(mOwnedObject);
				mOwnedObject = null;
			}
			mData = null;
			base.Dispose();
		}
	}
}
