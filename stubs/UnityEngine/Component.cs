// Stand-in for Unity's Component (UnityEngine): something attached to a GameObject; forwards lookups to it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject mGameObject;

		public GameObject gameObject
		{
			get { return mGameObject; }
		}

		public Transform transform
		{
			get { return mGameObject == null ? null : mGameObject.transform; }
		}

		public override string name
		{
			get { return mGameObject == null ? base.name : mGameObject.name; }
			set
			{
				if (mGameObject == null)
				{
					base.name = value;
				}
				else
				{
					mGameObject.name = value;
				}
			}
		}

		public bool CompareTag(string t)
		{
			return mGameObject.CompareTag(t);
		}

		public Component GetComponent(Type type)
		{
			return mGameObject.GetComponent(type);
		}

		public T GetComponent<T>()
		{
			return mGameObject.GetComponent<T>();
		}

		public T[] GetComponents<T>()
		{
			return mGameObject.GetComponents<T>();
		}

		public T GetComponentInChildren<T>()
		{
			return mGameObject.GetComponentInChildren<T>();
		}

		public T[] GetComponentsInChildren<T>()
		{
			return mGameObject.GetComponentsInChildren<T>();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			return mGameObject.GetComponentsInChildren<T>(includeInactive);
		}

		// Legacy component shortcuts

		public Camera camera
		{
			get { return GetComponent<Camera>(); }
		}

		public Collider collider
		{
			get { return GetComponent<Collider>(); }
		}

		internal override void DestroyNow()
		{
			Lifecycle.DestroyComponent(this);
		}
	}
}
