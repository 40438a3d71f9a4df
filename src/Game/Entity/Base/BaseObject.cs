/*
 * Base for entities placed on a grid. Its controller, when it implements
 * IGridPositionableController, supplies rotation, size and grid cell. UpdateController copies
 * those values, and the controller's position events keep mGridPos current afterwards. Every
 * position change ends in UpdatePos, which turns the grid cell into an isometric display position
 * through whatever GameView is current. Event subscription and removal are paired in
 * RegisterForControllerEvents and ClearControllerEvents. Dispose tells the current GameView before
 * the base teardown.
 */
using System;
using Game.Controllers;
using Game.Controllers.Interfaces;
using Game.Descriptor;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Entity;
using UnityEngine;


namespace Game.Entity.Base
{
    /// <summary>
    /// Base class for anything put on the Virus' grid.
    /// Modules, Connectors, Bonus Nodes, maybe a Supply Depot...?
    /// </summary>
    public class BaseObject : ControlledEntity
    {
        protected int mGridRot;
        protected UnityEngine.Vector2 mGridSize;
        protected UnityEngine.Vector2 mGridPos;
        protected GameView mView;

        /// <summary>
        /// Null when there is no controller or the controller lacks the grid interface; each caller
        /// below returns early in that case.
        /// </summary>
        public IGridPositionableController GridPosController
        {
            get { return mController as IGridPositionableController; }
        }

        public override void Init()
        {
            base.Init();
            // Positions the entity immediately from mGridPos, which is still the zero vector if no
            // controller data has been copied yet.
            UpdatePos();
        }

        public override void Dispose()
        {
            // Notifies the view that is current at disposal time, not mView, and does so before
            // base.Dispose runs.
            var current = Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView as GameView;
            if (current != null)
            {
                current.OnBaseObjectDisposing(this);
            }

            base.Dispose();
            mView = null;
        }

        public void SetGameView(GameView gv)
        {
            mView = gv;
        }

        public UnityEngine.Vector2 GridPos
        {
            get { return mGridPos; }
        }

        public UnityEngine.Vector2 GridSize
        {
            get { return mGridSize; }
        }

        protected override void UpdateController()
        {
            base.UpdateController();
            var ctl = GridPosController;

            if (ctl == null)
            {
                return;
            }

            mGridRot = ctl.GridRot;
            mGridSize = ctl.GridSize;
            mGridPos = ctl.GridPos;
            // Routing through OnPositionUpdated also calls UpdatePos, so the display position
            // follows the copied grid cell.
            OnPositionUpdated(mGridPos);
        }

        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();
            var ctl = GridPosController;

            if (ctl == null)
            {
                return;
            }

            ctl.OnPositionUpdated += OnPositionUpdated;
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();
            var ctl = GridPosController;

            if (ctl == null)
            {
                return;
            }

            // Mirrors the subscription in RegisterForControllerEvents; without it the controller
            // would keep calling back into this entity after the events are cleared.
            ctl.OnPositionUpdated -= OnPositionUpdated;
        }

        protected void OnPositionUpdated(UnityEngine.Vector2 pos)
        {
            mGridPos = pos;
            UpdatePos();
        }

        /// <summary>
        /// Uses RootView's current view rather than mView. If that view is not a GameView, Pos
        /// keeps its old value. The 1 by 1 size passed in centres on a single cell whatever
        /// mGridSize holds.
        /// </summary>
        public virtual void UpdatePos()
        {
            var current = Lib.Core.Utils.Singleton<RootView>.Inst.CurrentView as GameView;

            if (current != null)
            {
                Pos = current.Iso.cartGridToIsoCellCenter(mGridPos, 1f, 1f);
            }
        }
    }
}
