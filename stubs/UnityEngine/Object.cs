// Stand-in for Unity's Object (UnityEngine): base of engine objects; a destroyed object compares equal to null.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		private static int sNextId = 1;

		internal bool mDestroyed;
		private int mInstanceId = sNextId++;
		private string mName = "";

		public virtual string name
		{
			get { return mName; }
			set { mName = value; }
		}

		public HideFlags hideFlags { get; set; }

		internal static bool IsNull(Object o)
		{
			return ReferenceEquals(o, null) || o.mDestroyed;
		}

		public static bool operator ==(Object a, Object b)
		{
			bool an = IsNull(a);
			bool bn = IsNull(b);
			if (an || bn)
			{
				return an && bn;
			}
			return ReferenceEquals(a, b);
		}

		public static bool operator !=(Object a, Object b)
		{
			return !(a == b);
		}

		public static implicit operator bool(Object o)
		{
			return !IsNull(o);
		}

		public override bool Equals(object other)
		{
			if (other != null && !(other is Object))
			{
				return false;
			}
			return this == (Object)other;
		}

		public override int GetHashCode()
		{
			return mInstanceId;
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		// Destruction takes effect at the end of the current frame (FrameLoop), or after t seconds.
		public static void Destroy(Object obj)
		{
			Destroy(obj, 0f);
		}

		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj))
			{
				return;
			}
			FrameLoop.ScheduleDestroy(obj, t);
		}

		public static void DestroyImmediate(Object obj)
		{
			DestroyImmediate(obj, false);
		}

		/// <summary>
		/// allowDestroyingAssets is ignored, so an asset is destroyed like any other object; Unity
		/// refuses to destroy an asset unless the flag is true and logs an error.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (IsNull(obj))
			{
				return;
			}
			obj.DestroyNow();
		}

		internal virtual void DestroyNow()
		{
			mDestroyed = true;
			FrameLoop.UnregisterObject(this);
		}

		public static void DontDestroyOnLoad(Object target)
		{
			// There is one scene that is never unloaded, so every object already survives.
		}

		public static Object Instantiate(Object original)
		{
			return CloneObject(original, null, null);
		}

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			return CloneObject(original, position, rotation);
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)CloneObject(original, null, null);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			return (T)CloneObject(original, position, rotation);
		}

		private static Object CloneObject(Object original, Vector3? position, Quaternion? rotation)
		{
			if (IsNull(original))
			{
				throw new ArgumentException("The Object you want to instantiate is null.");
			}
			Component comp = original as Component;
			GameObject go = original as GameObject;
			if (comp != null)
			{
				go = comp.gameObject;
			}
			if (go == null)
			{
				Object copy = original.CloneAsset();
				copy.name = original.name + "(Clone)";
				return copy;
			}
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject clone = Cloner.CloneHierarchy(go, map);
			clone.name = go.name + "(Clone)";
			Transform t = clone.transform;
			if (position.HasValue)
			{
				t.position = position.Value;
			}
			if (rotation.HasValue)
			{
				t.rotation = rotation.Value;
			}
			Cloner.Activate(clone);
			if (comp != null)
			{
				return map[comp];
			}
			return clone;
		}

		// Copy of an asset (texture, material, mesh...) for Instantiate; types with arrays of data copy them too.
		internal virtual Object CloneAsset()
		{
			return ShallowCopy();
		}

		internal Object ShallowCopy()
		{
			Object o = (Object)MemberwiseClone();
			o.mInstanceId = sNextId++;
			o.mDestroyed = false;
			return o;
		}

		public static Object FindObjectOfType(Type type)
		{
			foreach (Object o in FrameLoop.AllObjects(type, false))
			{
				return o;
			}
			return null;
		}

		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)FindObjectOfType(typeof(T));
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			List<Object> all = FrameLoop.AllObjects(typeof(T), false);
			T[] result = new T[all.Count];
			for (int i = 0; i < all.Count; i++)
			{
				result[i] = (T)all[i];
			}
			return result;
		}
	}
}
