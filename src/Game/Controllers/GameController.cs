using System;
using System.Collections.Generic;
using Game.Controllers.Detail;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers
{
	// The model of one game space (the player's base, a battle, a meta map, the alliance): it creates
	// the object controllers that the server announces, by kind, through the creators registered for
	// each kind, keeps them by id, hands messages on to them, and forgets them when they are disposed.
	public abstract class GameController : Disposable
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GameController));

		private Dictionary<string, Creator> mCreators = new Dictionary<string, Creator>();
		private Creator mDefaultCreator;

		// objects by id, and in the order they were created
		private Dictionary<string, ObjectController> mObjects = new Dictionary<string, ObjectController>();
		private List<ObjectController> mObjectList = new List<ObjectController>();

		// kind -> the object of a single-instance kind that currently exists
		private Dictionary<string, ObjectController> mSingleInstances = new Dictionary<string, ObjectController>();

		private Rect mBounds;
		private bool mBoundsSet;

		protected int mMapId = -1;

		public event Action OnClear;
		public event Action OnDisposed;

		public virtual string ControllerTypeName
		{
			get { return GetType().Name; }
		}

		public abstract Context CurrentContext
		{
			get;
		}

		public virtual int MapId
		{
			get { return mMapId; }
		}

		// the extent of the space, set when the server sends it
		public Rect Bounds
		{
			get { return mBounds; }
			set
			{
				mBounds = value;
				mBoundsSet = true;
			}
		}

		public bool BoundsSet
		{
			get { return mBoundsSet; }
		}

		// a snapshot, so that callers may create or dispose objects while walking it
		public List<ObjectController> AllObjects
		{
			get { return new List<ObjectController>(mObjectList); }
		}

		public virtual void Init()
		{
			Clear();
		}

		public override void Dispose()
		{
			Clear();
			mCreators.Clear();
			mDefaultCreator = null;

			base.Dispose();

			if (OnDisposed != null)
			{
				OnDisposed();
			}
			OnDisposed = null;
			OnClear = null;
		}

		// disposes every object of the space and forgets its bounds
		protected virtual void Clear()
		{
			List<ObjectController> objects = new List<ObjectController>(mObjectList);
			for (int i = 0; i < objects.Count; ++i)
			{
				if (!objects[i].IsDisposed)
				{
					objects[i].Dispose();
				}
			}
			mObjects.Clear();
			mObjectList.Clear();
			mSingleInstances.Clear();
			mBounds = new Rect();
			mBoundsSet = false;

			if (OnClear != null)
			{
				OnClear();
			}
		}

		// the type created for kinds that have no creator of their own
		protected void SetDefaultType<T>() where T : ObjectController, new()
		{
			mDefaultCreator = Creator<T>.Inst;
		}

		// singleInstance: only one object of this kind exists at a time; a new one replaces the old
		protected void Register<T>(string kind, bool singleInstance = false) where T : ObjectController, new()
		{
			if (singleInstance)
			{
				mCreators[kind] = SingleInstanceCreator<T>.Inst;
			}
			else
			{
				mCreators[kind] = Creator<T>.Inst;
			}
		}

		protected void RegisterMultiple<T>(string[] kinds) where T : ObjectController, new()
		{
			for (int i = 0; i < kinds.Length; ++i)
			{
				Register<T>(kinds[i]);
			}
		}

		// creates the controller for a new instance; an object with the same id (or the current
		// object of a single-instance kind) is disposed first
		public ObjectController Create(string id, string kind)
		{
			Creator creator;
			if (!mCreators.TryGetValue(kind, out creator))
			{
				creator = mDefaultCreator;
			}
			if (creator == null)
			{
				log.Error(ControllerTypeName, ": no type registered for kind ", kind, " (instance ", id, ")");
				return null;
			}

			ObjectController existing;
			if (mObjects.TryGetValue(id, out existing))
			{
				existing.Dispose();
			}
			if (creator.IsSingleInstance && mSingleInstances.TryGetValue(kind, out existing))
			{
				existing.Dispose();
			}

			ObjectController obj = creator.New();
			obj.Id = id;
			obj.Kind = kind;
			obj.OnDisposing += OnObjectDisposing;

			mObjects[id] = obj;
			mObjectList.Add(obj);
			if (creator.IsSingleInstance)
			{
				mSingleInstances[kind] = obj;
			}
			return obj;
		}

		// called as an object is disposed; removes it from the space
		protected virtual void OnObjectDisposing(ObjectController controller)
		{
			controller.OnDisposing -= OnObjectDisposing;

			ObjectController current;
			if (controller.Id != null && mObjects.TryGetValue(controller.Id, out current) && current == controller)
			{
				mObjects.Remove(controller.Id);
			}
			mObjectList.Remove(controller);
			if (controller.Kind != null && mSingleInstances.TryGetValue(controller.Kind, out current) && current == controller)
			{
				mSingleInstances.Remove(controller.Kind);
			}
		}

		public ObjectController FindObj(string id)
		{
			ObjectController obj;
			if (id != null && mObjects.TryGetValue(id, out obj))
			{
				return obj;
			}
			return null;
		}

		// the object with this id if it is a T (T may be an interface)
		public T FindObj<T>(string id)
		{
			ObjectController obj = FindObj(id);
			if (obj is T)
			{
				return (T)(object)obj;
			}
			return default(T);
		}

		// the first object, in creation order, that is a T
		public T FindFirstObj<T>()
		{
			for (int i = 0; i < mObjectList.Count; ++i)
			{
				if (mObjectList[i] is T)
				{
					return (T)(object)mObjectList[i];
				}
			}
			return default(T);
		}

		// every object that is a T, in creation order
		public List<T> FindAllObjectsOf<T>()
		{
			List<T> result = new List<T>();
			for (int i = 0; i < mObjectList.Count; ++i)
			{
				if (mObjectList[i] is T)
				{
					result.Add((T)(object)mObjectList[i]);
				}
			}
			return result;
		}

		// hands a message addressed to an instance to it; false when there is no such instance
		// or it did not handle the message
		public bool DispatchToObject(string id, string[] tokens)
		{
			ObjectController obj = FindObj(id);
			if (obj == null)
			{
				return false;
			}
			return obj.Dispatch(tokens);
		}
	}
}
