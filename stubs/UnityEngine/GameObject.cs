// Stand-in for Unity's GameObject (UnityEngine): a named scene object holding a Transform and components, registered for Find.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal List<Component> mComponents = new List<Component>();
		private Transform mTransform;
		private bool mActiveSelf = true;
		private string mTag = "Untagged";
		internal bool mCloneActive;

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name) : this(name, null)
		{
		}

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			mTransform = new Transform();
			mTransform.mGameObject = this;
			mComponents.Add(mTransform);
			FrameLoop.RegisterGameObject(this);
			if (components != null)
			{
				foreach (Type t in components)
				{
					AddComponent(t);
				}
			}
		}

		public GameObject gameObject
		{
			get { return this; }
		}

		public Transform transform
		{
			get { return mTransform; }
		}

		/// <summary>
		/// Any int is kept; Unity accepts only layers 0 to 31 and logs an error otherwise.
		/// </summary>
		public int layer { get; set; }

		public string tag
		{
			get { return mTag; }
			// Any tag is accepted here, null becoming "Untagged"; Unity throws UnityException for
			// a tag that is not defined.
			set { mTag = value ?? "Untagged"; }
		}

		public bool CompareTag(string t)
		{
			// Plain string comparison; Unity logs an error when the tag is not defined.
			return mTag == t;
		}

		public bool activeSelf
		{
			get { return mActiveSelf; }
		}

		public bool activeInHierarchy
		{
			get
			{
				if (mDestroyed || !mActiveSelf)
				{
					return false;
				}
				Transform p = mTransform.parent;
				return p == null || p.gameObject.activeInHierarchy;
			}
		}

		public void SetActive(bool value)
		{
			if (mActiveSelf == value || mDestroyed)
			{
				return;
			}
			bool wasActive = activeInHierarchy;
			mActiveSelf = value;
			bool nowActive = activeInHierarchy;
			if (wasActive != nowActive)
			{
				Lifecycle.HierarchyActiveChanged(this, nowActive);
			}
		}

		internal void SetActiveSelfRaw(bool value)
		{
			mActiveSelf = value;
		}

		// Components

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType)
		{
			if (componentType == typeof(Transform))
			{
				return mTransform;
			}
			foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type t in new Type[] { req.m_Type0, req.m_Type1, req.m_Type2 })
				{
					if (t != null && GetComponent(t) == null)
					{
						AddComponent(t);
					}
				}
			}
			Component c = (Component)Activator.CreateInstance(componentType, true);
			SerializedDefaults.Fill(c);
			c.mGameObject = this;
			mComponents.Add(c);
			Lifecycle.ComponentAdded(c);
			return c;
		}

		// The old by-name form: the component class is looked up among the loaded assemblies.
		public Component AddComponent(string className)
		{
			foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type t = a.GetType(className, false);
				if (t != null && typeof(Component).IsAssignableFrom(t))
				{
					return AddComponent(t);
				}
			}
			Debug.LogError("AddComponent: no component class named " + className);
			return null;
		}

		internal void AttachClonedComponent(Component c)
		{
			c.mGameObject = this;
			mComponents.Add(c);
		}

		internal void RemoveComponent(Component c)
		{
			mComponents.Remove(c);
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in mComponents)
			{
				if (!c.mDestroyed && type.IsInstanceOfType(c))
				{
					return c;
				}
			}
			return null;
		}

		public T GetComponent<T>()
		{
			return (T)(object)GetComponent(typeof(T));
		}

		public Component GetComponent(string type)
		{
			foreach (Component c in mComponents)
			{
				if (!c.mDestroyed && TypeNameMatches(c.GetType(), type))
				{
					return c;
				}
			}
			return null;
		}

		private static bool TypeNameMatches(Type t, string name)
		{
			for (; t != null; t = t.BaseType)
			{
				if (t.Name == name || t.FullName == name)
				{
					return true;
				}
			}
			return false;
		}

		public T[] GetComponents<T>()
		{
			List<Component> list = new List<Component>();
			CollectComponents(typeof(T), list);
			return ToArray<T>(list);
		}

		internal void CollectComponents(Type type, List<Component> list)
		{
			foreach (Component c in mComponents)
			{
				if (!c.mDestroyed && type.IsInstanceOfType(c))
				{
					list.Add(c);
				}
			}
		}

		internal static T[] ToArray<T>(List<Component> list)
		{
			T[] a = new T[list.Count];
			for (int i = 0; i < a.Length; i++)
			{
				a[i] = (T)(object)list[i];
			}
			return a;
		}

		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy)
			{
				return null;
			}
			Component c = GetComponent(type);
			if (c != null)
			{
				return c;
			}
			foreach (Transform child in mTransform)
			{
				c = child.gameObject.GetComponentInChildren(type, includeInactive);
				if (c != null)
				{
					return c;
				}
			}
			return null;
		}

		public T GetComponentInChildren<T>()
		{
			return (T)(object)GetComponentInChildren(typeof(T), false);
		}

		public T[] GetComponentsInChildren<T>()
		{
			return GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<Component> list = new List<Component>();
			CollectInChildren(typeof(T), includeInactive, list);
			return ToArray<T>(list);
		}

		internal void CollectInChildren(Type type, bool includeInactive, List<Component> list)
		{
			if (!includeInactive && !activeInHierarchy)
			{
				return;
			}
			CollectComponents(type, list);
			foreach (Transform child in mTransform)
			{
				child.gameObject.CollectInChildren(type, includeInactive, list);
			}
		}

		// Messages

		public void SendMessage(string methodName, SendMessageOptions options)
		{
			SendMessage(methodName, null, options);
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			bool received = false;
			foreach (Component c in mComponents.ToArray())
			{
				if (c is MonoBehaviour && !c.mDestroyed)
				{
					received |= Lifecycle.InvokeMessage(c, methodName, value);
				}
			}
			if (!received && options == SendMessageOptions.RequireReceiver)
			{
				Debug.LogError("SendMessage " + methodName + " has no receiver on " + name);
			}
		}

		// Finding

		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			if (name.IndexOf('/') >= 0)
			{
				string path = name.TrimStart('/');
				string first = path;
				string rest = null;
				int slash = path.IndexOf('/');
				if (slash >= 0)
				{
					first = path.Substring(0, slash);
					rest = path.Substring(slash + 1);
				}
				foreach (GameObject go in FrameLoop.LiveGameObjects())
				{
					if (go.transform.parent == null && go.name == first)
					{
						Transform t = rest == null ? go.transform : go.transform.Find(rest);
						if (t != null && t.gameObject.activeInHierarchy)
						{
							return t.gameObject;
						}
					}
				}
				return null;
			}
			foreach (GameObject go in FrameLoop.LiveGameObjects())
			{
				if (go.name == name && go.activeInHierarchy)
				{
					return go;
				}
			}
			return null;
		}

		// Legacy component shortcuts

		public Camera camera
		{
			get { return GetComponent<Camera>(); }
		}

		public Renderer renderer
		{
			get { return GetComponent<Renderer>(); }
		}

		internal override void DestroyNow()
		{
			Lifecycle.DestroyGameObject(this);
		}
	}
}
