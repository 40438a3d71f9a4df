/*
 * A blueprint switch category that forwards show-all requests to its BlueprintGroup and, when
 * collapsible, keeps the background stretch and tween height in step with the switches it holds.
 */
using Game.UIControllers.Common.ContextSwitch;
using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintCategory : SwitchCategory
    {
        public bool ShowAllBlueprints(bool show)
        {
            bool retval = (mSwitchGroup as BlueprintGroup).ShowAllBlueprints(show);

            if (mCollapseable && mSwitchGroup.BackgroundWidgetStretch != null)
            {
                mSwitchGroup.BackgroundWidgetStretch.enabled = true;
            }

            return retval;
        }

        /// <summary>
        /// Only collapsible categories get tween data, measured after all switches are added and
        /// the background stretch is refreshed.
        /// </summary>
        public void InitTweenHeight()
        {
            if (mCollapseable)
            {
                mSwitchGroup.AllSwitchesAdded();
                mSwitchGroup.BackgroundWidgetStretch.UpdateNow();
                SetTweenData();
            }
        }
    }
}
