using Lib.Core.Logging;
using Lib.Core.Process;
using System;

namespace Lib.Core.Utils
{
/// <summary>
/// Provides you more flexibility than what the Unity's Singleton pattern provides for us.
///  Unity's Singleton pattern requires the instance to begin as a GameObject component 
///  and raises an exception if an instance is attempted to be created.
///  This will dynamically create a hidden instance when referenced.
/// </summary>
/// <typeparam name="T"></typeparam>
public class Singleton<T> : Disposable where T : class, IDisposable, new() {
	/// <summary>
	/// The nested class delays creating the instance until Inst is first read. Its explicit static
	/// constructor keeps the runtime from running the field initialiser any earlier.
	/// </summary>
	private static class SingletonCreator {
		private static Logger log = Log.GetLoggerForClass(typeof(Singleton<T>.SingletonCreator));
		static SingletonCreator() {
		}

		private static T sInstance = new T();
		internal static T Instance {
			get { return sInstance; }
		}

		internal static void RecreateSingleton() {
			log.Info("Recreating singleton type: ", typeof(T).FullName);
			sInstance = new T();
		}
	}

	public static T Inst {
		get { return SingletonCreator.Instance; }
	}

	/// <summary>
	/// The old instance is disposed before a new one is made; references held elsewhere still point
	/// to the disposed one.
	/// </summary>
	public static void RecreateSingleton() {
		Singleton<T>.Inst.Dispose();
		Singleton<T>.SingletonCreator.RecreateSingleton();
	}
}
}
