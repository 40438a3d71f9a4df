/*
 * Base panel that shows one controller or item by pointing a context path at it. SetContext with a
 * controller drops the old registration, stores the new controller, registers again through the
 * overridable hooks and then applies the controller's full context string. Subclasses override the
 * hooks to attach and detach their own listeners.
 */
using UnityEngine;
using Lib.Core;
using Game.Entity;
using Game.Controllers;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Game.Controllers.Base;

namespace Game.UIControllers.TBar.Components
{
    public class DetailsPanel : MonoBehaviour
    {
        public ContextPathComponent mContextPath;
        public DialogController mParentDialog;
        protected BaseObjectController mCurrentController = null;
        private Item mCurItem;

        protected bool mDisposing = false;
        protected bool mRegistered = false;

        public Item CurrentItem
        {
            get { return mCurItem; }
            set { mCurItem = value; }
        }

        public virtual void OnDestroy()
        {
            // Set before deregistering so overrides can tell teardown apart from a normal context
            // change.
            mDisposing = true;
            DeregisterControllerEvent();
        }

        public virtual void SetContext(string context)
        {
            mContextPath.Path = context;
        }
        public virtual void SetContext(BaseObjectController controller)
        {
            DeregisterControllerEvent();
            mCurrentController = controller;

            // The base deregister hook clears mRegistered, so with the base hooks registration
            // runs on every call.
            if (!mRegistered)
            {
                RegisterControllerEvents();
            }
            if (mCurrentController != null)
            {
                // A null controller leaves the previous context path in place.
                SetContext(mCurrentController.FullContextStr);
            }
        }

        protected virtual void RegisterControllerEvents()
        {
            mRegistered = true;
        }
        protected virtual void DeregisterControllerEvent()
        {
            mRegistered = false;
        }
    }
}
