/*
 * A selectable blueprint switch in the store's blueprint list that also carries finished,
 * discovered and loot-version flags for the accordion list. Assigning Controller points the
 * pieces-found path at that controller's context. Selecting the switch writes the controller's
 * context (or, without one, the switch's own context path) into the details panel's path and
 * rebuilds the panel's stats list. Its SwitchId is the context path given to Init.
 */
using Game.Controllers.Base;
using Game.UIControllers.Common;
using Game.UIControllers.Common.ContextSwitch;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;
using Lib.Engine.Utils;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.GameData;
using Game.Entity;
using Game.UIControllers.StoreDialog;
using Lib.Engine.Entity.UI;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public sealed class Blueprint : ContextSwitch
    {
        #region Properties

        /// <summary>
        /// This is the context path of the blueprint controller's number of pieces found
        /// </summary>
        [SerializeField]
        private ContextPathComponent mPiecesFoundPath;

        /// <summary>
        /// This is also set up in the BlueprintAccordionList.
        /// </summary>
        [SerializeField]
        private GameObject mSwitchButton;

        [SerializeField]
        private GameObject mUndiscovered;

        /// <summary>
        /// The value must be non-null, since its FullContextStr is read; a context "objects.BLU_X"
        /// becomes the path "/objects.BLU_X".
        /// </summary>
        public override BaseObjectController Controller
        {
            get { return mController; }
            set
            {
                mController = value;
                mPiecesFoundPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(mController.FullContextStr).ToString();
            }
        }
        #endregion

        #region StatsToggle
        public GameObject SwitchButton
        {
            get { return mSwitchButton; }
        }
        #endregion

        #region AccordionList Info

        public GameObject Undiscovered
        {
            get { return mUndiscovered; }
        }

        private bool mFinished = false;
        public bool BlueprintFinished
        {
            get { return mFinished; }
            set { mFinished = value; }
        }

        private bool mDiscovered = false;
        public bool BlueprintDiscovered
        {
            get { return mDiscovered; }
            set { mDiscovered = value; }
        }

        /// <summary>
        /// Starts at -1 and keeps that value until a caller assigns one.
        /// </summary>
        private int mlootVersion = -1;
        public int LootVersion
        {
            get { return mlootVersion; }
            set { mlootVersion = value; }
        }
        #endregion

        /// <summary>
        /// Fetched lazily on the first SelectSwitch from the BlueprintDetailsPanel on the details
        /// path's GameObject, then reused.
        /// </summary>
        private StatsList mStats;

#region Switch Members
        public override void Init(string contextPath, ContextPathComponent detailsPanel, string category)
        {
            base.Init(contextPath, detailsPanel, category);

            // The switch is identified by its context path, set after the base Init.
            SwitchId = contextPath;
        }

        /// <summary>
        /// Deselecting only updates the selected visual; the details panel is changed only on
        /// selection.
        /// </summary>
        public override void SelectSwitch(bool selected)
        {
            mSelected.Selected = selected;

            if (mStats == null)
            {
                mStats = mDetailsPanelContextPath.gameObject.GetComponent<global::Game.UIControllers.StoreDialog.Components.Blueprints.BlueprintDetailsPanel>().StatsList;
            }

            if (selected)
            {
                if (mController != null)
                {
                    // A controller's context takes precedence over the plain context path; unlike
                    // mPiecesFoundPath, no leading '/' is added here.
                    mDetailsPanelContextPath.Path = mController.FullContextStr;
                }
                else if (mContextPath != null)
                {
                        mDetailsPanelContextPath.Path = mContextPath;
                }

                // Rebuilt from the stats list's own path after the details path has changed, so
                // the stats follow the newly selected blueprint.
                mStats.InitStatsList(mStats.mContextPath.FullContextPath);
            }
        }

#endregion 
    }
}
