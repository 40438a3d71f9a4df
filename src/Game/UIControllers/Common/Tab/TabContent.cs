/*
 * Base behaviour for a tab's content. Tab.SelectTab calls the enable and disable hooks and
 * Tab.OnShow calls OnShow, so subclasses override these to react. OpenTab goes through the owning
 * Tab, which Tab sets when it builds this content from its prefab.
 */
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;

namespace Game.UIControllers.Common.Tab
{
    public class TabContent : MonoBehaviour
    {
        public UIStretch mRootStretch;
        public UIAnchor mRootAnchor;
        public DialogController mDialogController;
        public Tab mTab;
        public ContextPathComponent mContextPath;

        public void OpenTab(string id)
        {
            mTab.OpenTab( id );
        }

        public virtual void OnTabContentEnabled()
        {
            
        }

        public virtual void OnTabContentDisabled()
        {
            
        }

		public virtual void OnShow()
		{
			
		}
    }
}
