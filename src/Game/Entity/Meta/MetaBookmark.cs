/*
 * A meta-view object for a bookmark whose position follows its BookmarkController through the
 * OnPosChanged event. The event hooks are added and removed together with the base controller
 * hooks. UpdateController pushes the current position once, so the entity is placed before any
 * change arrives. Selecting it opens a context menu for the bookmark instead of running the base
 * selection, and one input action opens the bookmark panel.
 */
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using UnityEngine;
using Game.Controllers;
using Game.Controllers.Meta;
using Lib.Core.Math;
using Lib.Engine.Event;
using Game.Controllers.Base;
using Game.Entity.Meta;

namespace Game.Entity.Meta
{
    public class MetaBookmark : MetaObject
    {
        public MetaBookmark()
        {
        }
        private static string BOOKMARK_SELECTION_EFFECT = "fxsystem/hud/meta_asteroid_01";
        public BookmarkController BookmarkControl { get { return mController as BookmarkController; } }

        protected override string SelectedEffectUrl
        {
            get
            {
                return BOOKMARK_SELECTION_EFFECT;
            }
        }

        protected override void RegisterForControllerEvents()
        {
            base.RegisterForControllerEvents();
            // The cast yields null when the controller is not a BookmarkController, so the
            // position hook is skipped.
            if (BookmarkControl == null)
                return;

             BookmarkControl.OnPosChanged += OnControllerPosChanged;
        }

        protected override void ClearControllerEvents()
        {
            base.ClearControllerEvents();

            if (BookmarkControl == null)
                return;

            BookmarkControl.OnPosChanged -= OnControllerPosChanged;
        }

        protected override void UpdateController()
        {
            base.UpdateController();

            if (BookmarkControl == null)
                return;

            OnControllerPosChanged(BookmarkControl.Pos);
        }

        public override bool OnInputChanged(int action)
        {
            if (Singleton<RootView>.Inst.CurrentView != null && IsOpenBookmarkTab(action))
                return OpenBookmarkTab();

            return base.OnInputChanged(action);
        }

        public override bool MetaObjectSelect()
        {
            // Returns true in every case, so selection counts as handled even when the view
            // rejects the context menu target.
            Singleton<InputManager>.Inst.LastProcessedAction = "MetaObjectSelect";
            if (mView != null && mView.OnNewContextMenuTarget(this))
            {
                Singleton<RootView>.Inst.SetContextMenuController(BookmarkControl);
                PlaySelectAudio();
            }
            return true;
        }

        // Actions
        private bool IsOpenBookmarkTab(int action)
        {
            // Compares against a fixed action code; any other action falls through to the base
            // input handling.
            return (action == 69);
        }

        public bool OpenBookmarkTab()
        {
            Singleton<RootView>.Inst.OpenBookmarkInPanel(Controller.Id);
            return true;
        }

        /// <summary>
        /// Bookmarks draw no depth line.
        /// </summary>
        protected override bool RequiresDepthLine()
        {
            return false;
        }
    }
}
