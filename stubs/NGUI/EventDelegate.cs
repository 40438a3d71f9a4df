// Stand-in for NGUI's EventDelegate: a callback (delegate, or target + method name found by reflection) kept in lists that widgets execute.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class EventDelegate
{
	public delegate void Callback();

	private MonoBehaviour mTarget;
	private string mMethodName;
	private Callback mCachedCallback;
	private MethodInfo mMethod;

	public bool oneShot = false;

	public EventDelegate(Callback call)
	{
		Set(call);
	}

	public EventDelegate(MonoBehaviour target, string methodName)
	{
		Set(target, methodName);
	}

	// Valid while there is a delegate whose target (if a Unity object) is alive, or a named method on a live target.
	public bool isValid
	{
		get
		{
			if (mCachedCallback != null)
			{
				UnityEngine.Object uo = mCachedCallback.Target as UnityEngine.Object;
				return ReferenceEquals(uo, null) || uo != null;
			}
			return mTarget != null && !string.IsNullOrEmpty(mMethodName);
		}
	}

	public bool isEnabled
	{
		get
		{
			if (!isValid)
			{
				return false;
			}
			MonoBehaviour mb = (mCachedCallback != null ? mCachedCallback.Target : mTarget) as MonoBehaviour;
			return ReferenceEquals(mb, null) || mb.enabled;
		}
	}

	public void Set(Callback call)
	{
		mCachedCallback = call;
		mMethod = null;
		if (call != null)
		{
			mTarget = call.Target as MonoBehaviour;
			mMethodName = call.Method.Name;
		}
		else
		{
			mTarget = null;
			mMethodName = null;
		}
	}

	public void Set(MonoBehaviour target, string methodName)
	{
		mCachedCallback = null;
		mMethod = null;
		mTarget = target;
		mMethodName = methodName;
	}

	// Runs the callback; a named method is looked up on the target's type (public or not, no parameters).
	public bool Execute()
	{
		if (mCachedCallback != null)
		{
			mCachedCallback();
			return true;
		}
		if (mTarget == null || string.IsNullOrEmpty(mMethodName))
		{
			return false;
		}
		if (mMethod == null)
		{
			for (Type t = mTarget.GetType(); t != null && mMethod == null; t = t.BaseType)
			{
				mMethod = t.GetMethod(mMethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			}
			if (mMethod == null)
			{
				Debug.LogError("Could not find method '" + mMethodName + "' on " + mTarget.GetType());
				return false;
			}
		}
		mMethod.Invoke(mTarget, null);
		return true;
	}

	// Instantiate's copy (Unity serialises target and method name): it calls the method on the copy of its target when
	// the target is in the copied hierarchy.
	internal EventDelegate CloneFor(Dictionary<UnityEngine.Object, UnityEngine.Object> map)
	{
		UnityEngine.Object mapped;
		if (ReferenceEquals(mTarget, null) || !map.TryGetValue(mTarget, out mapped))
		{
			return this;
		}
		EventDelegate copy = new EventDelegate((MonoBehaviour)mapped, mMethodName);
		copy.oneShot = oneShot;
		return copy;
	}

	public void Clear()
	{
		mTarget = null;
		mMethodName = null;
		mCachedCallback = null;
		mMethod = null;
	}

	public override bool Equals(object obj)
	{
		if (obj is Callback)
		{
			Callback cb = (Callback)obj;
			if (cb.Equals(mCachedCallback))
			{
				return true;
			}
			return ReferenceEquals(mTarget, cb.Target) && string.Equals(mMethodName, cb.Method.Name);
		}
		EventDelegate del = obj as EventDelegate;
		if (del != null)
		{
			return ReferenceEquals(mTarget, del.mTarget) && string.Equals(mMethodName, del.mMethodName)
				&& (mCachedCallback == null || del.mCachedCallback == null || mCachedCallback.Equals(del.mCachedCallback));
		}
		return false;
	}

	public override int GetHashCode()
	{
		return mMethodName != null ? mMethodName.GetHashCode() : 0;
	}

	public override string ToString()
	{
		if (mTarget != null)
		{
			return mTarget.GetType().Name + "." + mMethodName;
		}
		return mMethodName ?? "[delegate]";
	}

	// Runs every delegate of the list (a copy, so callbacks may edit the list), as NGUI does also for a target that is
	// disabled (a behaviour that turns its Update off still takes its buttons' clicks); one-shot ones are removed.
	public static void Execute(List<EventDelegate> list)
	{
		if (list == null)
		{
			return;
		}
		EventDelegate[] copy = list.ToArray();
		for (int i = 0; i < copy.Length; ++i)
		{
			EventDelegate del = copy[i];
			if (del == null)
			{
				continue;
			}
			if (del.oneShot)
			{
				list.Remove(del);
			}
			del.Execute();
		}
	}

	public static EventDelegate Add(List<EventDelegate> list, Callback callback)
	{
		return Add(list, callback, false);
	}

	/// <summary>
	/// A null list gives null silently in this stub; NGUI's EventDelegate.Add also logs a warning.
	/// </summary>
	public static EventDelegate Add(List<EventDelegate> list, Callback callback, bool oneShot)
	{
		if (list == null)
		{
			return null;
		}
		foreach (EventDelegate existing in list)
		{
			if (existing != null && existing.Equals(callback))
			{
				return existing;
			}
		}
		EventDelegate del = new EventDelegate(callback);
		del.oneShot = oneShot;
		list.Add(del);
		return del;
	}
}
