// Stand-in-only API (not in Unity): the frame loop that the Player program and the tests drive; it does the Unity player's part.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class FrameLoop
	{
		private class PendingDestroy
		{
			public Object Target;
			public float Due;
		}

		private static List<GameObject> sGameObjects = new List<GameObject>();
		private static List<MonoBehaviour> sBehaviours = new List<MonoBehaviour>();
		private static List<Coroutine> sCoroutines = new List<Coroutine>();
		private static List<PendingDestroy> sDestroys = new List<PendingDestroy>();
		private static List<Exception> sExceptions = new List<Exception>();

		// When true, an exception thrown by a script message or coroutine is rethrown by RunFrame instead of only being logged (Unity logs and goes on).
		public static bool ThrowExceptions { get; set; }

		// Set by Application.Quit.
		public static bool QuitRequested { get; internal set; }

		// One frame: Start for new scripts, Update, coroutines, LateUpdate, end-of-frame coroutines, then the due destructions.
		public static void RunFrame(float deltaTime)
		{
			Time.Advance(deltaTime);
			Input.BeginFrame();
			List<Exception> before = new List<Exception>(sExceptions);
			foreach (MonoBehaviour mb in sBehaviours.ToArray())
			{
				if (!mb.mStarted && mb.mAwoken && mb.isActiveAndEnabled && !mb.mDestroyed)
				{
					mb.mStarted = true;
					Lifecycle.Send(mb, "Start");
				}
			}
			SendToStarted("FixedUpdate");
			SendToStarted("Update");
			StepCoroutines(false);
			SendToStarted("LateUpdate");
			Camera.RenderAll();
			SendGUI();
			StepCoroutines(true);
			RunDestroys();
			sBehaviours.RemoveAll(delegate(MonoBehaviour mb) { return mb.mDestroyed; });
			Input.EndFrame();
			if (ThrowExceptions && sExceptions.Count > before.Count)
			{
				throw new AggregateException("script exceptions in frame " + Time.frameCount, sExceptions.GetRange(before.Count, sExceptions.Count - before.Count));
			}
		}

		// Runs frames of deltaTime until condition is true or maxFrames have run; returns whether the condition became true.
		// With paceInRealTime each frame also waits deltaTime on the wall clock (for work that runs outside the loop, such as WWW).
		public static bool RunUntil(Func<bool> condition, float deltaTime, int maxFrames, bool paceInRealTime = false)
		{
			for (int i = 0; i < maxFrames; i++)
			{
				if (condition())
				{
					return true;
				}
				if (paceInRealTime)
				{
					System.Threading.Thread.Sleep((int)(deltaTime * 1000f));
				}
				RunFrame(deltaTime);
			}
			return condition();
		}

		// Destroys every object (sending OnDisable/OnDestroy), drops coroutines and invokes, and resets time, input, screen, prefs and the remote-host switch.
		public static void Reset()
		{
			foreach (GameObject go in sGameObjects.ToArray())
			{
				if (!go.mDestroyed && go.transform.parent == null)
				{
					Lifecycle.DestroyGameObject(go);
				}
			}
			foreach (GameObject go in sGameObjects.ToArray())
			{
				Lifecycle.DestroyGameObject(go);
			}
			sGameObjects.Clear();
			sBehaviours.Clear();
			sCoroutines.Clear();
			sDestroys.Clear();
			sExceptions.Clear();
			QuitRequested = false;
			Time.ResetClock();
			Input.ResetState();
			PlayerPrefs.DeleteAll();
			Resources.ForgetAssets();
			Camera.ResetCurrent();
			RenderTexture.active = null;
			Screen.ResetSize();
		}

		// Sends OnApplicationQuit to every live script (the Player calls this before leaving).
		public static void SendApplicationQuit()
		{
			foreach (MonoBehaviour mb in sBehaviours.ToArray())
			{
				if (!mb.mDestroyed && mb.mAwoken)
				{
					Lifecycle.Send(mb, "OnApplicationQuit");
				}
			}
		}

		internal static void ReportException(Exception e)
		{
			sExceptions.Add(e);
			Console.Error.WriteLine("[Unity] Exception: " + e);
		}

		private static void SendToStarted(string message)
		{
			foreach (MonoBehaviour mb in sBehaviours.ToArray())
			{
				if (mb.mStarted && !mb.mDestroyed && mb.isActiveAndEnabled)
				{
					Lifecycle.Send(mb, message);
				}
			}
		}

		// OnGUI once for each queued input event, then for Layout and Repaint, with Event.current set.
		private static void SendGUI()
		{
			List<MonoBehaviour> receivers = new List<MonoBehaviour>();
			foreach (MonoBehaviour mb in sBehaviours)
			{
				if (mb.mStarted && !mb.mDestroyed && mb.isActiveAndEnabled && Lifecycle.FindMethod(mb.GetType(), "OnGUI", false) != null)
				{
					receivers.Add(mb);
				}
			}
			List<Event> events = Event.TakeFrameEvents();
			foreach (Event e in events)
			{
				Event.current = e;
				foreach (MonoBehaviour mb in receivers)
				{
					if (!mb.mDestroyed && mb.isActiveAndEnabled)
					{
						Lifecycle.Send(mb, "OnGUI");
					}
				}
			}
			Event.current = null;
		}

		// Registries

		internal static void RegisterGameObject(GameObject go)
		{
			sGameObjects.Add(go);
		}

		internal static void RegisterBehaviour(MonoBehaviour mb)
		{
			sBehaviours.Add(mb);
		}

		internal static void UnregisterObject(Object o)
		{
			GameObject go = o as GameObject;
			if (go != null)
			{
				sGameObjects.Remove(go);
			}
		}

		internal static List<GameObject> LiveGameObjects()
		{
			return sGameObjects;
		}

		internal static List<Object> AllObjects(Type type, bool includeInactive)
		{
			List<Object> result = new List<Object>();
			foreach (GameObject go in sGameObjects)
			{
				if (go.mDestroyed || (!includeInactive && !go.activeInHierarchy))
				{
					continue;
				}
				if (type.IsInstanceOfType(go))
				{
					result.Add(go);
					continue;
				}
				foreach (Component c in go.mComponents)
				{
					if (!c.mDestroyed && type.IsInstanceOfType(c))
					{
						result.Add(c);
					}
				}
			}
			return result;
		}

		// Destruction

		internal static void ScheduleDestroy(Object target, float delay)
		{
			PendingDestroy p = new PendingDestroy();
			p.Target = target;
			p.Due = Time.time + delay;
			sDestroys.Add(p);
		}

		private static void RunDestroys()
		{
			List<PendingDestroy> due = sDestroys.FindAll(delegate(PendingDestroy p) { return p.Due <= Time.time; });
			sDestroys.RemoveAll(delegate(PendingDestroy p) { return p.Due <= Time.time; });
			foreach (PendingDestroy p in due)
			{
				if (!p.Target.mDestroyed)
				{
					p.Target.DestroyNow();
				}
			}
		}

		// Coroutines

		internal static void AddCoroutine(Coroutine c)
		{
			sCoroutines.Add(c);
		}

		internal static void StopCoroutines(MonoBehaviour owner, string methodName)
		{
			foreach (Coroutine c in sCoroutines)
			{
				if (c.mOwner == owner && (methodName == null || c.mMethodName == methodName))
				{
					c.mDone = true;
				}
			}
		}

		// A coroutine that yielded another one goes on in the same frame as the other ends.
		internal static void ResumeWaiters(Coroutine finished)
		{
			foreach (Coroutine c in sCoroutines.ToArray())
			{
				if (!c.mDone && !c.mOwner.mDestroyed && c.WaitsFor(finished))
				{
					c.Step();
				}
			}
		}

		private static void StepCoroutines(bool endOfFrame)
		{
			foreach (Coroutine c in sCoroutines.ToArray())
			{
				if (c.mDone || c.mOwner.mDestroyed || c.WaitsForEndOfFrame != endOfFrame)
				{
					continue;
				}
				if (!endOfFrame && c.mLastStepFrame == Time.frameCount)
				{
					continue;
				}
				if (c.IsReady())
				{
					c.Step();
				}
			}
			sCoroutines.RemoveAll(delegate(Coroutine c) { return c.mDone || c.mOwner.mDestroyed; });
		}
	}
}
