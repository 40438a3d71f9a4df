/*
 * Binds a visual entity to an ObjectController and keeps the current view's controller-to-entity
 * mapping in step with that binding. InitController first detaches any previous controller from
 * the view and its events, then takes the new one. It registers the mapping and event hooks only
 * when a current view exists, and finally calls UpdateController so subclasses can pull initial
 * state. Dispose raises OnDisposing and then OnDisposed, removes the mapping and hook, and only
 * then disposes the base visual. Subclasses extend the three virtual hooks to follow more
 * controller events.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using UnityEngine;
using Game.Controllers;

namespace Game.Entity
{
   public class ControlledEntity : Lib.Engine.Entity.Visual
   {
// -----private member vars
      protected ObjectController mController;
#region Properties

      public ObjectController Controller
      {
         get { return mController; }
      }
#endregion
#region Events
      public event Action<ControlledEntity> OnDisposing;
      public event Action OnDisposed;

#endregion
// ------public methods
#region Constructor
      public ControlledEntity()
      {
      }
      #endregion


      #region Initialization
      public virtual void InitController(ObjectController controller)
      {
         // The old mapping and Dispose subscription are removed first, so the previous controller
         // can no longer dispose this entity.
         if (mController != null)
         {
            CommonView currentView = Singleton<RootView>.Inst.CurrentView;
            if (currentView != null)
               currentView.RemoveControllerToEntityMapping(mController, this);

            ClearControllerEvents();
            mController = null;
         }

         mController = controller;

         // Without a current view, neither the mapping nor the event subscription is made, yet
         // UpdateController still runs below.
         if (Singleton<RootView>.Inst.CurrentView != null)
         {
            Singleton<RootView>.Inst.CurrentView.RegisterControllerToEntity(mController, this);
            RegisterForControllerEvents();
         }

         UpdateController();
      }

      #endregion
      #region Destruction
      public override void Dispose()
      {
         if (OnDisposing != null)
            OnDisposing(this);
         if (OnDisposed != null)
            OnDisposed();
         
         if (mController != null)
         {
            CommonView commonView = Singleton<RootView>.Inst.CurrentView;
            if (commonView != null)
               commonView.RemoveControllerToEntityMapping(mController, this);
            
            ClearControllerEvents();
            mController = null;
         }

         base.Dispose();
      }

      #endregion
      #region Controller Related
      protected virtual void UpdateController()
      {
      }

      protected virtual void RegisterForControllerEvents()
      {
         // Ties lifetimes: disposing the controller disposes this entity.
         mController.OnDisposed += this.Dispose;
      }
      protected virtual void ClearControllerEvents()
      {
         mController.OnDisposed -= this.Dispose;
      }
      #endregion

   }
}
