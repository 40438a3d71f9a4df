/*
 * A blueprint row in the store's accordion list that binds its gold-cost and pieces-found displays
 * to a blueprint controller. Assigning Controller sets both paths and shows the "has controller"
 * objects while hiding the "no controller" ones; Start does the reverse when no controller was
 * assigned. BuyBlueprint forwards to the controller, and InitFilterType derives the row's filter
 * from its context, mapping "Ship" to "Hull".
 */
using Game.UIControllers.Common;
using Game.Controllers.Base;
using UnityEngine;
using Game.UIControllers.Common.AccordionList;
using Lib.Engine.Components;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.Entity.UI;


namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintAccordionListItem : AccordionListItem
	{
        #region Unity Variables

        [SerializeField]
        private UIDragScrollView[] mDragScrollViewObjects = null;

        [SerializeField]
		private ContextPathComponent mGoldButtonPath = null;
		
		[SerializeField]
		private ContextPathComponent mPiecesFoundPath = null;

        [SerializeField] 
        private GameObject[] mEnableIfHasController = null;

        [SerializeField]
        private GameObject[] mEnableIfNoController = null;

        #endregion

        #region Variables

        private BlueprintController mController;

        /// <summary>
        /// Appended to the controller context, so "objects.BLU_X" yields
        /// "/objects.BLU_X.completeCost.Coins" for the gold button.
        /// </summary>
        private static readonly string BLUEPRINT_COST_CONTEXT = ".completeCost.Coins";        

		/// <summary>
		/// Write-only; the value must be non-null because its FullContextStr is read, and null
		/// entries in either object array are skipped.
		/// </summary>
		public BlueprintController Controller
		{
			set
			{
				mController = value;

                mGoldButtonPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(mController.FullContextStr).Append(BLUEPRINT_COST_CONTEXT).ToString();
				mPiecesFoundPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(mController.FullContextStr).ToString();

                foreach (GameObject go in mEnableIfHasController)
                {
                    if (go != null)
                    {
                        NGUITools.SetActive(go, true);
                    }
                }
                foreach (GameObject go in mEnableIfNoController)
                {
                    if (go != null)
                    {
                        NGUITools.SetActive(go, false);
                    }
                }
            }
		}
        #endregion

        /// <summary>
        /// Points every drag handler at the list's scroll view, so dragging on the row's children
        /// scrolls the list.
        /// </summary>
        public override void SetScrollViewTarget(UIScrollView view)
        {
            base.SetScrollViewTarget(view);

            foreach (UIDragScrollView sv in mDragScrollViewObjects)
            {
                if (sv != null)
                {
                    sv.scrollView = view;
                }
            }
        }

        /// <summary>
        /// Only acts when no controller was assigned; if Controller was set earlier, its setter has
        /// already shown the right objects.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            if (mController == null)
            {
                foreach (GameObject go in mEnableIfHasController)
                {
                    if (go != null)
                    {
                        NGUITools.SetActive(go, false);
                    }
                }
                foreach (GameObject go in mEnableIfNoController)
                {
                    if (go != null)
                    {
                        NGUITools.SetActive(go, true);
                    }
                }
            }
        }

        public void BuyBlueprint()
		{
			// With no controller the call does nothing.
			if (mController != null)
			{
				mController.BuyBlueprint();
			}
		}

        /// <summary>
        /// Needs mContextPath to be set; "Ship" becomes "Hull", and any other blueprintTypeStr
        /// passes through unchanged.
        /// </summary>
        public void InitFilterType()
        {
            Context context = Context.Root.Get(mContextPath.Path);
            string filter;
            context.TryGetValue("blueprintTypeStr", out filter);
            if (filter == "Ship")
            {
                filter = "Hull";
            }
            mFilterType = filter;
        }
    }
}
