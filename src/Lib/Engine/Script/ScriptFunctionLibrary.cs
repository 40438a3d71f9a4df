using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using UnityEngine;

namespace Lib.Engine.Script
{
	/// <summary>
	/// A named set of script commands ("base", "combat", "meta"...) that a ScriptInstance runs for the server.
	/// Libraries register their commands in Init; Run converts the command's text arguments to the registered types.
	/// </summary>
	public abstract class ScriptFunctionLibrary : Disposable
	{
		protected static Logger log = Log.GetLoggerForClass(typeof(ScriptFunctionLibrary));

		/// <summary>
		/// A registered command: how many text arguments it needs, and a wrapper that converts them
		/// and calls the registered delegate.
		/// </summary>
		private class Function
		{
			public int ArgCount;
			public Action<string[]> Invoke;
		}

		protected ScriptInstance mInstance;
		/// <summary>
		/// Keyed by command name with the default case-sensitive comparer; registering a name again
		/// replaces the earlier entry.
		/// </summary>
		private Dictionary<string, Function> mFunctions = new Dictionary<string, Function>();
		private bool mPaused;
		private global::Game.Entity.RootView.ViewType mPendingView = global::Game.Entity.RootView.ViewType.None;

		protected ScriptFunctionLibrary()
		{
		}

		public abstract string Name { get; }

		/// <summary>
		/// True while the script manager is paused (a popup is up) and this library's script can be paused.
		/// </summary>
		public bool IsPaused
		{
			get { return mPaused; }
		}

		/// <summary>
		/// The view the game is switching to, while the switch is in progress (None otherwise).
		/// </summary>
		public global::Game.Entity.RootView.ViewType PendingView
		{
			get { return mPendingView; }
		}

		public virtual void Init(ScriptInstance instance)
		{
			mInstance = instance;
		}

		public override void Dispose()
		{
			mFunctions.Clear();
			mInstance = null;
			base.Dispose();
		}

		public StringBuilder LogPrefix()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append('[').Append(Name).Append("] ");
			return mInstance != null ? mInstance.LogPrefix(builder) : builder;
		}

		#region Registration

		private void AddFunction(string name, int argCount, Action<string[]> invoke)
		{
			// A duplicate only produces a warning; the newer function still overwrites the old
			// entry below.
			if (mFunctions.ContainsKey(name))
			{
				log.Warn(LogPrefix(), "script function [", name, "] registered twice");
			}
			Function f = new Function();
			f.ArgCount = argCount;
			f.Invoke = invoke;
			mFunctions[name] = f;
		}

		public void Register(string name, Action function)
		{
			AddFunction(name, 0, delegate(string[] args) { function(); });
		}

		public void Register<A0>(string name, Action<A0> function)
		{
			// Arguments are converted only when the command runs, so a bad value surfaces as an
			// exception inside Run, not at registration.
			AddFunction(name, 1, delegate(string[] args) { function(Arg<A0>(args, 0)); });
		}

		public void Register<A0,A1>(string name, Action<A0,A1> function)
		{
			AddFunction(name, 2, delegate(string[] args) { function(Arg<A0>(args, 0), Arg<A1>(args, 1)); });
		}

		public void Register<A0,A1,A2>(string name, Action<A0,A1,A2> function)
		{
			AddFunction(name, 3, delegate(string[] args) { function(Arg<A0>(args, 0), Arg<A1>(args, 1), Arg<A2>(args, 2)); });
		}

		public void Register<A0,A1,A2,A3>(string name, Action<A0,A1,A2,A3> function)
		{
			AddFunction(name, 4, delegate(string[] args) { function(Arg<A0>(args, 0), Arg<A1>(args, 1), Arg<A2>(args, 2), Arg<A3>(args, 3)); });
		}

		public void Register<A0,A1,A2,A3,A4>(string name, Action<A0,A1,A2,A3,A4> function)
		{
			AddFunction(name, 5, delegate(string[] args) { function(Arg<A0>(args, 0), Arg<A1>(args, 1), Arg<A2>(args, 2), Arg<A3>(args, 3), Arg<A4>(args, 4)); });
		}

		public void Register<A0,A1,A2,A3,A4,A5>(string name, Action<A0,A1,A2,A3,A4,A5> function)
		{
			AddFunction(name, 6, delegate(string[] args) { function(Arg<A0>(args, 0), Arg<A1>(args, 1), Arg<A2>(args, 2), Arg<A3>(args, 3), Arg<A4>(args, 4), Arg<A5>(args, 5)); });
		}

		public void Register<A0,A1,A2,A3,A4,A5,A6>(string name, Action<A0,A1,A2,A3,A4,A5,A6> function)
		{
			AddFunction(name, 7, delegate(string[] args) { function(Arg<A0>(args, 0), Arg<A1>(args, 1), Arg<A2>(args, 2), Arg<A3>(args, 3), Arg<A4>(args, 4), Arg<A5>(args, 5), Arg<A6>(args, 6)); });
		}

		/// <summary>
		/// Eleven-argument commands; Run requires at least 11 text arguments before invoking these.
		/// </summary>
		public void Register<A0,A1,A2,A3,A4,A5,A6,A7,A8,A9,A10>(string name, Action<A0,A1,A2,A3,A4,A5,A6,A7,A8,A9,A10> function)
		{
			AddFunction(name, 11, delegate(string[] args) { function(Arg<A0>(args, 0), Arg<A1>(args, 1), Arg<A2>(args, 2), Arg<A3>(args, 3), Arg<A4>(args, 4), Arg<A5>(args, 5), Arg<A6>(args, 6), Arg<A7>(args, 7), Arg<A8>(args, 8), Arg<A9>(args, 9), Arg<A10>(args, 10)); });
		}

		#endregion

		#region Arguments

		/// <summary>
		/// Arguments past the registered count are ignored; Run has already checked that enough are
		/// present.
		/// </summary>
		private static T Arg<T>(string[] args, int index)
		{
			return (T)ParseArg(typeof(T), args[index]);
		}

		/// <summary>
		/// Converts a script argument: enums by name or number, vectors and colours as comma-separated numbers, booleans as true/false/1/0.
		/// </summary>
		public static object ParseArg(Type type, string text)
		{
			if (type == typeof(string))
			{
				return text;
			}
			if (type.IsEnum)
			{
				// Case-insensitive; Enum.Parse also accepts a numeric string such as "2", and
				// throws ArgumentException for an unknown name.
				return Enum.Parse(type, text, true);
			}
			if (type == typeof(bool))
			{
				// Anything other than "1" or "true" in any case is false, including "yes" and
				// empty text; this branch never throws.
				return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
			}
			if (type == typeof(Vector2))
			{
				// Missing components stay 0, e.g. "1,2" read as a Vector3 gives (1,2,0).
				float[] v = ParseFloats(text, 2);
				return new Vector2(v[0], v[1]);
			}
			if (type == typeof(Vector3))
			{
				float[] v = ParseFloats(text, 3);
				return new Vector3(v[0], v[1], v[2]);
			}
			if (type == typeof(Color32))
			{
				float[] v = ParseFloats(text, 4);
				// Components are truncated to byte, e.g. "255,128.7,0" gives (255,128,0,255);
				// alpha defaults to 255 only when fewer than four parts are given.
				return new Color32((byte)v[0], (byte)v[1], (byte)v[2], text.Split(',').Length > 3 ? (byte)v[3] : (byte)255);
			}
			// Numbers use the invariant culture, so "1.5" parses the same on every device locale.
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}

		private static float[] ParseFloats(string text, int count)
		{
			float[] values = new float[count];
			string[] parts = text.Split(',');
			// Stops at whichever runs out first, so extra parts are ignored and missing ones stay
			// 0.
			for (int i = 0; i < count && i < parts.Length; i++)
			{
				// A part that is not a number throws FormatException, which Run catches and logs.
				values[i] = float.Parse(parts[i].Trim(), CultureInfo.InvariantCulture);
			}
			return values;
		}

		#endregion

		/// <summary>
		/// Runs the command if this library has it; false when it does not.
		/// </summary>
		public bool Run(string cmd, string[] args)
		{
			Function f;
			if (!mFunctions.TryGetValue(cmd, out f))
			{
				return false;
			}
			// Too few arguments is logged but still reported as handled, so ScriptInstance neither
			// tries another library nor logs an unknown command.
			if (args == null || args.Length < f.ArgCount)
			{
				log.Error(LogPrefix(), "script function [", cmd, "] needs ", f.ArgCount, " arguments, got ", args == null ? 0 : args.Length);
				return true;
			}
			// Only conversion failures are caught here; any other exception from the command
			// reaches the caller.
			try
			{
				f.Invoke(args);
			}
			catch (FormatException e)
			{
				log.Error(LogPrefix(), "script function [", cmd, "] bad argument: ", e.Message);
			}
			catch (ArgumentException e)
			{
				log.Error(LogPrefix(), "script function [", cmd, "] bad argument: ", e.Message);
			}
			return true;
		}

		/// <summary>
		/// The current view as T (null if the game shows another view).
		/// </summary>
		public T GetView<T>(bool logError = true) where T : global::Game.CommonView
		{
			// Also null when RootView has no current view.
			T view = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as T;
			if (view == null && logError)
			{
				log.Error(LogPrefix(), "current view is not a ", typeof(T).Name);
			}
			return view;
		}

		/// <summary>
		/// Finds an entity by its id path from the entity root; libraries add their own roots.
		/// </summary>
		public virtual Lib.Engine.Entity.Entity GetEntity(string[] id)
		{
			// A non-null result ends ScriptInstance.GetEntity's search, so libraries are asked in
			// load order before the plain root lookup.
			return mInstance.GetEntityFrom(Singleton<EntityManager>.Inst.EntityRoot, id);
		}

		/// <summary>
		/// Asked each frame while the script is suspended; a library that waits for something returns Resume when it happened.
		/// </summary>
		public virtual ScriptUpdateState UpdateSuspended(float dt, ref string serverReturnVariable)
		{
			// None keeps the script suspended; ScriptInstance resumes the server on Resume, and on
			// ResumeWithData sends serverReturnVariable back.
			return ScriptUpdateState.None;
		}

		/// <summary>
		/// The suspension timed out: the library drops what it waited for.
		/// </summary>
		public virtual void OnForceResume()
		{
			log.Info(LogPrefix(), "forced to resume");
		}

		/// <summary>
		/// The script went back to the server: the library's wait is over.
		/// </summary>
		public virtual void OnResumeServer()
		{
			// Clears the pending view so the next suspension does not start with a stale view
			// switch.
			mPendingView = global::Game.Entity.RootView.ViewType.None;
		}

		public virtual void OnPauseStateChanged(bool isPaused)
		{
			// ScriptInstance forwards pause changes only when it CanBePaused.
			mPaused = isPaused;
		}

		public virtual void OnViewChangeInitiated(global::Game.Entity.RootView.ViewType view)
		{
			mPendingView = view;
		}
	}
}
