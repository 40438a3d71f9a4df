/*
 * Popup that shows one research item and keeps it current. Init binds the dialog to the item's
 * context and listens to both the lab-state binding and the static ResearchItem.OnResearchComplete
 * event, each of which refreshes mResearchItem. When any research completes, the dialog closes if
 * the item being researched is this one or has the same type. Otherwise it forces a context update
 * and initialises the item again. OnDestroy removes both handlers, which matters for the static
 * event because it would otherwise keep a delegate to this dialog.
 */
using Game.Controllers.Base;
using Game.UIControllers.ShipFactory.Components;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common.ResearchPopupDialog.Mobile
{
	public class MobileResearchPopupDialog : DialogController
    {
		[SerializeField]                  private ResearchItem mResearchItem;
		[SerializeField]                  private ContextBindDispatchComponent mLabStateBindDispatch;

        private BaseObjectController mItemController;
        private string mItemContext;

        #region Public Callables

		public void Init(ModuleController researchLab, string itemContext)
		{
			mItemContext = itemContext;

			gameObject.SetContext( itemContext );
		    mLabStateBindDispatch.OnBindUpdate += OnResearchStateChange;

            ResearchItem.OnResearchComplete += OnResearchComplete;
			mResearchItem.Init(itemContext);
		}

	    /// <summary>
	    /// Matches on the full context path first, then on type by comparing the researching path's
	    /// ".researching.type" value with the item's ".type" value. It returns false if either type
	    /// is missing or empty.
	    /// </summary>
	    private bool IsCurrentItemResearching()
	    {
            // first do a direct comparison
	        if(mResearchItem.mResearchingContextPath.FullContextPath == mItemContext)
                return true;

            // if its not a direct comparison, check against the type
            string cur_research_type;
            Context.Root.TryGetValue(mResearchItem.mResearchingContextPath.FullContextPath + ".researching.type", out cur_research_type);

            string new_research_type;
            Context.Root.TryGetValue(mItemContext+ ".type", out new_research_type);

            if(!string.IsNullOrEmpty(cur_research_type) && !string.IsNullOrEmpty(new_research_type) )
                return cur_research_type == new_research_type;

	        return false;
	    }
        #endregion

        #region Overrides

        protected override void OnDestroy()
        {
            mLabStateBindDispatch.OnBindUpdate -= OnResearchStateChange;
            ResearchItem.OnResearchComplete -= OnResearchComplete;
            
            base.OnDestroy();
        }

        #endregion

        #region Event Receivers
        private void OnResearchStateChange(Context context)
	    {
		    mResearchItem.Init(mItemContext);
	    }

        private void OnResearchComplete()
        {
            if (IsCurrentItemResearching())
            {
                Close();
            }
            else
            {
                // Context values are refreshed before the item is initialised again, so it is
                // rebuilt from current data.
                gameObject.ForceUpdateContext();
                mResearchItem.Init(mItemContext);
            }
        }

        #endregion
	}
}
