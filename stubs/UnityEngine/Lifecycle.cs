// Stand-in internals for Unity's script lifecycle (UnityEngine): sends Awake/OnEnable/OnDisable/OnDestroy and other messages by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Lifecycle
	{
		private const BindingFlags kFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		private static Dictionary<(Type, string, bool), MethodInfo> sCache = new Dictionary<(Type, string, bool), MethodInfo>();

		// Finds an instance method of that name (private ones and base classes included) with no parameter, or with one when withArg.
		internal static MethodInfo FindMethod(Type type, string name, bool withArg)
		{
			(Type, string, bool) key = (type, name, withArg);
			MethodInfo found;
			if (sCache.TryGetValue(key, out found))
			{
				return found;
			}
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(kFlags))
				{
					if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length == (withArg ? 1 : 0))
					{
						found = m;
						break;
					}
				}
				if (found != null)
				{
					break;
				}
			}
			sCache[key] = found;
			return found;
		}

		// Calls a message; a returned IEnumerator is started as a coroutine (as Unity does for Start and others). False when there is no such method.
		internal static bool Send(MonoBehaviour mb, string name)
		{
			MethodInfo m = FindMethod(mb.GetType(), name, false);
			if (m == null)
			{
				return false;
			}
			Call(mb, m, null);
			return true;
		}

		internal static bool InvokeMessage(Component c, string name, object value)
		{
			// A value goes to a method that takes one argument of its type; without a value the method without arguments is preferred.
			MethodInfo one = FindMethod(c.GetType(), name, true);
			MethodInfo none = FindMethod(c.GetType(), name, false);
			MethodInfo m = none;
			object[] args = null;
			if (one != null && (value == null ? none == null : one.GetParameters()[0].ParameterType.IsInstanceOfType(value)))
			{
				m = one;
				args = new object[] { value };
			}
			if (m == null)
			{
				return false;
			}
			Call((MonoBehaviour)c, m, args);
			return true;
		}

		private static void Call(MonoBehaviour mb, MethodInfo m, object[] args)
		{
			try
			{
				object r = m.Invoke(mb, args);
				IEnumerator e = r as IEnumerator;
				if (e != null)
				{
					mb.StartCoroutine(e);
				}
			}
			catch (TargetInvocationException e)
			{
				FrameLoop.ReportException(e.InnerException ?? e);
			}
		}

		internal static void ComponentAdded(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb == null)
			{
				return;
			}
			FrameLoop.RegisterBehaviour(mb);
			if (c.mGameObject.activeInHierarchy)
			{
				Activate(mb);
			}
		}

		private static void Activate(MonoBehaviour mb)
		{
			if (!mb.mAwoken)
			{
				mb.mAwoken = true;
				Send(mb, "Awake");
			}
			if (mb.EnabledRaw && !mb.mEnableSent && !mb.mDestroyed && mb.mGameObject.activeInHierarchy)
			{
				mb.mEnableSent = true;
				Send(mb, "OnEnable");
			}
		}

		private static void Deactivate(MonoBehaviour mb)
		{
			if (mb.mEnableSent)
			{
				mb.mEnableSent = false;
				Send(mb, "OnDisable");
			}
		}

		internal static void EnabledChanged(Behaviour b)
		{
			MonoBehaviour mb = b as MonoBehaviour;
			if (mb == null || mb.mGameObject == null || !mb.mGameObject.activeInHierarchy || mb.mDestroyed)
			{
				return;
			}
			if (mb.EnabledRaw)
			{
				Activate(mb);
			}
			else
			{
				Deactivate(mb);
			}
		}

		internal static void HierarchyActiveChanged(GameObject go, bool active)
		{
			foreach (Component c in go.mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb == null || mb.mDestroyed)
				{
					continue;
				}
				if (active)
				{
					Activate(mb);
				}
				else
				{
					Deactivate(mb);
					FrameLoop.StopCoroutines(mb, null);
				}
			}
			foreach (Transform child in go.transform.ChildrenSnapshot())
			{
				if (child.gameObject.activeSelf)
				{
					HierarchyActiveChanged(child.gameObject, active);
				}
			}
		}

		internal static void DestroyComponent(Component c)
		{
			if (c.mDestroyed)
			{
				return;
			}
			if (c is Transform)
			{
				Debug.LogError("Destroying the Transform component is not permitted; destroy the GameObject instead.");
				return;
			}
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null)
			{
				Deactivate(mb);
				if (mb.mAwoken)
				{
					Send(mb, "OnDestroy");
				}
				FrameLoop.StopCoroutines(mb, null);
			}
			if (c.mGameObject != null)
			{
				c.mGameObject.RemoveComponent(c);
			}
			c.mDestroyed = true;
		}

		internal static void DestroyGameObject(GameObject go)
		{
			if (go.mDestroyed)
			{
				return;
			}
			bool wasActive = go.activeInHierarchy;
			foreach (Component c in go.mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null && wasActive)
				{
					Deactivate(mb);
				}
			}
			foreach (Component c in go.mComponents.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null)
				{
					if (mb.mAwoken)
					{
						Send(mb, "OnDestroy");
					}
					FrameLoop.StopCoroutines(mb, null);
				}
			}
			foreach (Transform child in go.transform.ChildrenSnapshot())
			{
				DestroyGameObject(child.gameObject);
			}
			Transform t = go.transform;
			if (t.parent != null)
			{
				t.parent.RemoveChild(t);
			}
			foreach (Component c in go.mComponents)
			{
				c.mDestroyed = true;
			}
			go.mDestroyed = true;
			FrameLoop.UnregisterObject(go);
		}
	}
}
