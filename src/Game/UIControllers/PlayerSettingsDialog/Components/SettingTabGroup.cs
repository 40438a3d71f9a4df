/*
 * Shows one of four tab GameObjects at a time. Start opens Profile, OnTabClicked maps the enum
 * value to its GameObject, and activateTab hides the previously active tab before showing the new
 * one.
 */
using UnityEngine;

using Lib.Core.Utils;

namespace Game.UIControllers.PlayerSettingsDialog.Components
{
	public class SettingTabGroup : MonoBehaviour
	{
        // The GameObjects of the tabs to display
        public GameObject mProfile;
        public GameObject mFeed;
        public GameObject mMissions;
        public GameObject mSettings;

        private GameObject mActiveTab;
        private Tabs mActiveTabType;

        public enum Tabs
        {
            None = 0,
            Profile,
            Feed,
            Missions,
            Settings,
            _LastDoNotUse
        }

        void Start()
        {
			OnTabClicked(Tabs.Profile);
        }

        public void OnTabClicked(Tabs tab)
        {
            if(tab == mActiveTabType)
            {
                return;
            }
			switch (tab)
			{
				case Tabs.Feed:
						activateTab(mFeed);
						break;
				case Tabs.Missions:
						activateTab(mMissions);
						break;
				case Tabs.Profile:
						activateTab(mProfile);
						break;
				case Tabs.Settings:
						activateTab(mSettings);
						break;
				// None and _LastDoNotUse have no GameObject, so nothing changes.
				default:
					break;
			}
		}

		private void activateTab(GameObject tab)
		{
			// A missing tab object leaves the current tab visible.
			if (tab == null)
				return;

			if (mActiveTab != null)
			{
				NGUITools.SetActive(mActiveTab, false);
			}
			NGUITools.SetActive(tab, true);
			mActiveTab = tab;
		}
    }
}
