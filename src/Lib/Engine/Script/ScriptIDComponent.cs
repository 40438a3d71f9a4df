using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Script
{
	/// <summary>
	/// Gives a GameObject a script id under which scripts find it (ScriptIDRegistry); the id can change at run time.
	/// </summary>
	public class ScriptIDComponent : MonoBehaviour
	{
		[SerializeField]
		private string mScriptID = string.Empty;

		private bool mRegistered;

		public string ScriptID
		{
			get { return mScriptID; }
			set
			{
				if (mScriptID == value)
				{
					return;
				}
				Unregister();
				mScriptID = value;
				Register();
			}
		}

		private void Awake()
		{
			Register();
		}

		private void OnDestroy()
		{
			Unregister();
		}

		private void Register()
		{
			if (!string.IsNullOrEmpty(mScriptID) && !mRegistered)
			{
				Singleton<ScriptIDRegistry>.Inst.AddToRegistry(mScriptID, gameObject);
				mRegistered = true;
			}
		}

		private void Unregister()
		{
			if (mRegistered)
			{
				Singleton<ScriptIDRegistry>.Inst.RemoveObject(mScriptID, gameObject);
				mRegistered = false;
			}
		}
	}
}
