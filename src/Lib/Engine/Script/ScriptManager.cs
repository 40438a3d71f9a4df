using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Script
{
	/// <summary>
	/// Runs the server-driven client scripts (tutorials, scripted dialogs). The base sends
	///   "scr &lt;scriptId&gt; &lt;responseId&gt; &lt;block&gt; &lt;line&gt; &lt;cmd&gt; [args...]"  run a command (starts the script on first use),
	///   "scrd &lt;scriptId&gt;"                                                   the script has ended;
	/// the ScriptInstance answers through IScriptComms ("c &lt;scriptId&gt; r,&lt;responseId&gt;" ...).
	/// Every script gets the libraries registered as default; others are loaded by name on request.
	/// </summary>
	public class ScriptManager : Singleton<ScriptManager>
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ScriptManager));

		public const string CMD_RUN = "scr";
		public const string CMD_DONE = "scrd";

		private class LibraryEntry
		{
			public Func<ScriptFunctionLibrary> Create;
			public bool IsDefault;
		}

		private IScriptComms mComms;
		private Dictionary<string, LibraryEntry> mLibraries = new Dictionary<string, LibraryEntry>();
		private List<string> mLibraryOrder = new List<string>();
		private Dictionary<string, ScriptInstance> mScripts = new Dictionary<string, ScriptInstance>();
		private List<ScriptInstance> mUpdateList = new List<ScriptInstance>();
		private bool mPaused;
		private float mLastScriptTime = -1f;

		public ScriptManager()
		{
		}

		public void Init(IScriptComms comms)
		{
			mComms = comms;
		}

		public void RegisterLibrary<T>(string name, bool isDefault) where T : ScriptFunctionLibrary, new()
		{
			LibraryEntry entry = new LibraryEntry();
			entry.Create = delegate() { return new T(); };
			entry.IsDefault = isDefault;
			if (!mLibraries.ContainsKey(name))
			{
				mLibraryOrder.Add(name);
			}
			mLibraries[name] = entry;
		}

		/// <summary>
		/// A new instance of the library registered under the name, or null.
		/// </summary>
		public ScriptFunctionLibrary GetNewLibrary(string name)
		{
			LibraryEntry entry;
			return mLibraries.TryGetValue(name, out entry) ? entry.Create() : null;
		}

		public bool IsPaused
		{
			get { return mPaused; }
		}

		public bool HasRunningScript
		{
			get { return mScripts.Count > 0; }
		}

		/// <summary>
		/// Seconds since a script last ran or ended; 0 while one runs, a large value when none has run yet.
		/// </summary>
		public float TimeSinceLastScript
		{
			get
			{
				if (HasRunningScript)
				{
					return 0f;
				}
				return mLastScriptTime < 0f ? float.MaxValue : Time.time - mLastScriptTime;
			}
		}

		public void Pause()
		{
			SetPaused(true);
		}

		public void UnPause()
		{
			SetPaused(false);
		}

		private void SetPaused(bool paused)
		{
			if (mPaused == paused)
			{
				return;
			}
			mPaused = paused;
			foreach (ScriptInstance script in mScripts.Values)
			{
				if (script.CanBePaused)
				{
					script.OnPauseStateChanged(paused);
				}
			}
		}

		/// <summary>
		/// Takes the base messages that belong to scripts; false for all others.
		/// </summary>
		public bool Dispatch(string[] tokens)
		{
			if (tokens == null || tokens.Length < 2)
			{
				return false;
			}
			if (tokens[0] == CMD_RUN)
			{
				if (tokens.Length < 6)
				{
					log.Error("script command too short: ", string.Join(" ", tokens));
					return true;
				}
				string[] args = new string[tokens.Length - 6];
				Array.Copy(tokens, 6, args, 0, args.Length);
				GetOrStartScript(tokens[1]).Run(tokens[2], tokens[3], tokens[4], tokens[5], args);
				mLastScriptTime = Time.time;
				return true;
			}
			if (tokens[0] == CMD_DONE)
			{
				EndScript(tokens[1]);
				return true;
			}
			return false;
		}

		private ScriptInstance GetOrStartScript(string id)
		{
			ScriptInstance script;
			if (!mScripts.TryGetValue(id, out script))
			{
				List<ScriptFunctionLibrary> defaults = new List<ScriptFunctionLibrary>();
				for (int i = 0; i < mLibraryOrder.Count; i++)
				{
					LibraryEntry entry = mLibraries[mLibraryOrder[i]];
					if (entry.IsDefault)
					{
						defaults.Add(entry.Create());
					}
				}
				script = new ScriptInstance();
				script.Init(id, mComms, defaults.ToArray());
				mScripts[id] = script;
				log.Info("script ", id, " started");
			}
			return script;
		}

		private void EndScript(string id)
		{
			ScriptInstance script;
			if (mScripts.TryGetValue(id, out script))
			{
				mScripts.Remove(id);
				script.Dispose();
				mLastScriptTime = Time.time;
				log.Info("script ", id, " ended");
			}
		}

		public void Update(float dt)
		{
			mUpdateList.Clear();
			mUpdateList.AddRange(mScripts.Values);
			for (int i = 0; i < mUpdateList.Count; i++)
			{
				if (!mUpdateList[i].IsDisposed)
				{
					mUpdateList[i].Update(dt);
				}
			}
		}

		public void OnViewChangeInitiated(global::Game.Entity.RootView.ViewType view)
		{
			foreach (ScriptInstance script in mScripts.Values)
			{
				script.OnViewChangeInitiated(view);
			}
		}

		/// <summary>
		/// The connection is gone: the server scripts are gone with it.
		/// </summary>
		public void OnGameDisconnect()
		{
			List<string> ids = new List<string>(mScripts.Keys);
			for (int i = 0; i < ids.Count; i++)
			{
				EndScript(ids[i]);
			}
		}

		public override void Dispose()
		{
			OnGameDisconnect();
			base.Dispose();
		}
	}
}
