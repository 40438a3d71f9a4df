/*
 * Base for the controllers of individual game objects. Each one binds to a node of the root
 * context set through SetContext and receives tokenized messages through Dispatch. It reports a
 * context menu state, answers audio property queries from its context values and relays view
 * messages to subscribers. Dispose raises OnDisposing while the context is still attached, then
 * clears the context data, and raises OnDisposed last.
 */
using Game.Controllers.Interfaces;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using System;
using UnityEngine;

namespace Game.Controllers
{
	public abstract class ObjectController : Disposable, IObjectController, IAudioPropertyProvider
	{
		private string mContextStr;
		private Context mContext;
		private string mControllerTypeName;

		public event Action OnContextMenuStateChange;
		public event Action OnDisposed;
		public event Action<ObjectController> OnDisposing;
		public event Action<ObjectController.MessageForView, ObjectController> OnMessageForView;

		public string Id { get; set; }
		public string Kind { get; set; }

		public string ControllerTypeName
		{
			// The runtime type name is computed once and cached.
			get { return mControllerTypeName ?? (mControllerTypeName = GetType().Name); }
		}

		/// <summary>
		/// Subclasses override this to keep their context data after disposal.
		/// </summary>
		protected virtual bool ShouldClearContextOnDispose
		{
			get { return true; }
		}

		protected ObjectController()
		{
		}

		public Context CurrentContext
		{
			get { return mContext; }
		}

		public string FullContextStr
		{
			get { return mContextStr; }
		}

        public virtual string GetContextMenuTag()
        {
            string tag = string.Empty;
            CurrentContext.TryGetValue("type.tag", out tag);
            return tag;
        }

        protected void SetContext(string context)
		{
			mContextStr = context;
			mContext = Context.Root.Get(mContextStr);
		}

		public override void Dispose()
		{
            if(OnDisposing != null)
            {
                // Raised first so that handlers can still read this object's context.
                OnDisposing(this);
            }

			// Clears the stored data at the context path, not just the local reference to it.
			if (ShouldClearContextOnDispose && mContextStr != null && mContext != null)
			{
				Context.Root.ClearData(FullContextStr);
			}

			mContext = null;
			mContextStr = null;

			base.Dispose();

            if(OnDisposed != null)
            {
                OnDisposed();
            }
		}

		public virtual bool Dispatch(string[] tokens)
		{
			// Returning false marks a message as unhandled, so overriding dispatchers can fall
			// through to this method.
			return false;
		}

		protected void SafeUnRegisterProcess<T>(ref T process) where T : class, ISchedule, IDisposable
		{
			Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref process);
		}

		public virtual string GetCurrentContextMenuState()
		{
			return "normal";
		}

		public virtual void TriggerContextMenuStateChange()
		{
			if (OnContextMenuStateChange != null)
			{
				OnContextMenuStateChange();
			}
		}

		public virtual bool HasAudioProperty(string key, string value)
		{
			if (CurrentContext == null)
			{
				return false;
			}

			string curValue;
			// A match needs the key to exist with exactly the same string value; without a context
			// the answer is false.
			if (CurrentContext.TryGetValue(key, out curValue) && curValue == value)
			{
				return true;
			}

			return false;
		}

        public void OnMessageForViewRecieved(MessageForView message, ObjectController obj)
        {
            if(OnMessageForView != null)
            {
                OnMessageForView(message, obj);
            }
        }

		public enum MessageForView
		{
			Selected,
			WeaponFire,
			WeaponWarmup,
			WeaponAfter,
			OnDeath,
			OnDamaged,
			MoveStart,
			MoveTurn,
			MoveStop,
			CollectCargo,
			CargoFull,
			AsteroidDisposed,
            ShieldDestroyed,
            StasisDebuff
		}
    }
}
