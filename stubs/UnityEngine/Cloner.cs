// Stand-in internals for Unity's Instantiate (UnityEngine): copies a GameObject hierarchy with its components and remaps references into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Cloner
	{
		private const BindingFlags kFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// The copy's root is left inactive; Activate gives it the original's active state (and sends Awake/OnEnable).
		internal static GameObject CloneHierarchy(GameObject original, Dictionary<Object, Object> map)
		{
			List<Component> copies = new List<Component>();
			GameObject root = CloneOne(original, map, copies);
			root.mCloneActive = original.activeSelf;
			root.SetActiveSelfRaw(false);
			foreach (Component c in copies)
			{
				RemapFields(c, map);
			}
			return root;
		}

		internal static void Activate(GameObject clone)
		{
			clone.SetActive(clone.mCloneActive);
		}

		private static GameObject CloneOne(GameObject original, Dictionary<Object, Object> map, List<Component> copies)
		{
			GameObject go = new GameObject(original.name);
			go.SetActiveSelfRaw(original.activeSelf);
			go.tag = original.tag;
			go.layer = original.layer;
			map[original] = go;
			Transform ot = original.transform;
			Transform t = go.transform;
			map[ot] = t;
			t.localPosition = ot.localPosition;
			t.localRotation = ot.localRotation;
			t.localScale = ot.localScale;
			foreach (Component c in original.mComponents.ToArray())
			{
				if (c is Transform || c.mDestroyed)
				{
					continue;
				}
				Component copy = (Component)c.ShallowCopy();
				MonoBehaviour mb = copy as MonoBehaviour;
				if (mb != null)
				{
					mb.mAwoken = false;
					mb.mStarted = false;
					mb.mEnableSent = false;
					FrameLoop.RegisterBehaviour(mb);
				}
				go.AttachClonedComponent(copy);
				map[c] = copy;
				copies.Add(copy);
			}
			foreach (Transform child in ot.ChildrenSnapshot())
			{
				GameObject childCopy = CloneOne(child.gameObject, map, copies);
				childCopy.transform.mParent = t;
				t.mChildren.Add(childCopy.transform);
			}
			return go;
		}

		// Fields that point into the original hierarchy are pointed at the copy; arrays and lists are copied so that the two do not share them.
		private static void RemapFields(Component c, Dictionary<Object, Object> map)
		{
			// Every writable field is remapped, private ones without SerializeField included,
			// whereas Unity's Instantiate carries over only serialized fields.
			for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(kFlags))
				{
					if (f.IsInitOnly || f.IsLiteral)
					{
						continue;
					}
					object v = f.GetValue(c);
					object nv = Remap(v, map);
					if (!ReferenceEquals(v, nv))
					{
						f.SetValue(c, nv);
					}
				}
			}
		}

		private static object Remap(object v, Dictionary<Object, Object> map)
		{
			return Remap(v, map, 0);
		}

		// Unity copies the values of the scripts' own [Serializable] classes and structs (to a limited depth) with
		// the references in them remapped; EventDelegates keep their method on the copied target.
		private const int kMaxDataDepth = 7;

		private static object Remap(object v, Dictionary<Object, Object> map, int depth)
		{
			if (v == null)
			{
				return null;
			}
			Object o = v as Object;
			if (o != null)
			{
				Object mapped;
				return map.TryGetValue(o, out mapped) ? mapped : v;
			}
			EventDelegate ed = v as EventDelegate;
			if (ed != null)
			{
				return ed.CloneFor(map);
			}
			Array a = v as Array;
			if (a != null && a.Rank == 1)
			{
				Array copy = (Array)a.Clone();
				Type et = a.GetType().GetElementType();
				if (typeof(Object).IsAssignableFrom(et) || et == typeof(EventDelegate) || IsSerializableData(et))
				{
					for (int i = 0; i < copy.Length; i++)
					{
						copy.SetValue(Remap(copy.GetValue(i), map, depth + 1), i);
					}
				}
				return copy;
			}
			Type vt = v.GetType();
			// Only List<T> gets its own copy; other collections, such as dictionaries, stay shared
			// with the original, whereas Unity does not carry unserialized collections over to the
			// copy at all.
			if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList src = (IList)v;
				IList copy = (IList)Activator.CreateInstance(vt);
				foreach (object e in src)
				{
					copy.Add(e is Object || e is EventDelegate || (e != null && IsSerializableData(e.GetType())) ? Remap(e, map, depth + 1) : e);
				}
				return copy;
			}
			if (depth < kMaxDataDepth && IsSerializableData(vt))
			{
				object copy = kMemberwiseClone.Invoke(v, null);
				for (Type t = vt; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
				{
					foreach (FieldInfo f in t.GetFields(kFlags))
					{
						if (!f.IsInitOnly && !f.IsLiteral)
						{
							f.SetValue(copy, Remap(f.GetValue(copy), map, depth + 1));
						}
					}
				}
				return copy;
			}
			return v;
		}

		private static readonly MethodInfo kMemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

		private static bool IsSerializableData(Type t)
		{
			return t.IsSerializable && !t.IsPrimitive && !t.IsEnum && !t.IsArray && t.Assembly != typeof(object).Assembly
				&& !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t);
		}
	}
}
