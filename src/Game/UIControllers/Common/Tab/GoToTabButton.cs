/*
 * A button handler that asks a TabContent to open the tab with the configured id.
 */
using UnityEngine;

namespace Game.UIControllers.Common.Tab
{
    public class GoToTabButton : MonoBehaviour
    {

        public TabContent mTabContentPanel;

        public string mOpenTabId;

        public void OnChangeTabClicked()
        {
            mTabContentPanel.OpenTab( mOpenTabId );
        }
    }
}
