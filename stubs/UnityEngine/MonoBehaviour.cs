// Stand-in for Unity's MonoBehaviour (UnityEngine): base of game scripts; FrameLoop sends it messages and runs its coroutines.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool mAwoken;
		internal bool mStarted;
		internal bool mEnableSent;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return StartCoroutineNamed(routine, null);
		}

		public Coroutine StartCoroutine(string methodName)
		{
			return StartCoroutine(methodName, null);
		}

		public Coroutine StartCoroutine(string methodName, object value)
		{
			MethodInfo m = Lifecycle.FindMethod(GetType(), methodName, value != null);
			if (m == null)
			{
				m = Lifecycle.FindMethod(GetType(), methodName, value == null);
			}
			if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started on " + GetType().Name);
				return null;
			}
			object[] args = m.GetParameters().Length == 0 ? null : new object[] { value };
			IEnumerator routine = (IEnumerator)m.Invoke(this, args);
			return StartCoroutineNamed(routine, methodName);
		}

		private Coroutine StartCoroutineNamed(IEnumerator routine, string methodName)
		{
			if (routine == null)
			{
				return null;
			}
			if (mGameObject == null || !mGameObject.activeInHierarchy || mDestroyed)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine(this, routine, methodName);
			FrameLoop.AddCoroutine(c);
			c.Step();
			return c;
		}

		/// <summary>
		/// Only the by-name form of StopCoroutine exists in this stub; Unity can also stop a single
		/// coroutine given its Coroutine or IEnumerator.
		/// </summary>
		public void StopCoroutine(string methodName)
		{
			FrameLoop.StopCoroutines(this, methodName);
		}

		public void StopAllCoroutines()
		{
			FrameLoop.StopCoroutines(this, null);
		}
	}
}
