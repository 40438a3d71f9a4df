using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Script
{
	/// <summary>
	/// Script ids of UI objects (ScriptIDRoot, ScriptIDComponent): scripts find dialogs and buttons by these names.
	/// When several objects carry one name, the one registered last is found.
	/// </summary>
	public class ScriptIDRegistry : Singleton<ScriptIDRegistry>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ScriptIDRegistry));

		private Dictionary<string, List<GameObject>> mObjects = new Dictionary<string, List<GameObject>>();

		public ScriptIDRegistry()
		{
		}

		public void AddToRegistry(string name, GameObject go)
		{
			List<GameObject> list;
			if (!mObjects.TryGetValue(name, out list))
			{
				list = new List<GameObject>();
				mObjects[name] = list;
			}
			list.Remove(go);
			list.Add(go);
		}

		public void RemoveObject(string name, GameObject go)
		{
			List<GameObject> list;
			if (mObjects.TryGetValue(name, out list))
			{
				list.Remove(go);
				if (list.Count == 0)
				{
					mObjects.Remove(name);
				}
			}
		}

		/// <summary>
		/// The live object registered last under the name, or null.
		/// </summary>
		public GameObject GetObject(string name)
		{
			List<GameObject> list;
			if (name == null || !mObjects.TryGetValue(name, out list))
			{
				return null;
			}
			for (int i = list.Count - 1; i >= 0; i--)
			{
				if (list[i] != null)
				{
					return list[i];
				}
				// destroyed without unregistering
				list.RemoveAt(i);
			}
			return null;
		}

		public override void Dispose()
		{
			mObjects.Clear();
			base.Dispose();
		}
	}
}
