/*
 * Switches between tabs, each a named MultiStateButton with an optional view object. Start selects
 * the serialized SelectedTab name, or else the first tab. Button clicks routed to OnTabButtonClick
 * and calls to either SetTab overload all end in SetTab(int). That method selects one button,
 * shows its view, hides the rest, and raises OnTabEnabled when the selected name changes.
 */
using System;
using UnityEngine;
using Lib.Core;
using Game.UIControllers.Common.MultiStateButton;

namespace Lib.Engine.Components
{
    public class TabControllerComponent : MonoBehaviour
    {
        [Serializable]
        public class TabData : TaldevexObject
        {
            public string Name;
            public MultiStateButton TabButton;
            public GameObject TabView;
        }


        [SerializeField]
        private TabData[] Tabs;

        [SerializeField]
        private string SelectedTab;


        public event Action<string> OnTabEnabled;


        public string CurrentTabName
        {
            get { return SelectedTab; }
        }


        private void Start()
        {
            // SelectedTab is cleared first so the initial selection counts as a change and raises
            // OnTabEnabled; if the name matches no tab it stays empty.
            string tabName = SelectedTab;
            SelectedTab = string.Empty;
            SetTab(tabName);

            if(string.IsNullOrEmpty(SelectedTab))
            {
                // When neither tab is set from code, select the left one by default
                SetTab(0);
            }
        }

        /// <summary>
        /// Finds the clicked button through UIEventTrigger.current and selects the first tab that
        /// owns it; any other sender is ignored.
        /// </summary>
        public void OnTabButtonClick()
        {
            if(UIEventTrigger.current == null)
            {
                return;
            }

            MultiStateButton button = UIEventTrigger.current.GetComponent<MultiStateButton>();

            if(button == null)
            {
                return;
            }

            int len = Tabs.Length;
            for(int t = 0; t < len; ++t)
            {
                if(Tabs[t].TabButton == button)
                {
                    SetTab(t);
                    break;
                }
            }
        }

        /// <summary>
        /// The first tab with a matching name wins; an unknown name changes nothing.
        /// </summary>
        public void SetTab(string name)
        {
            int len = Tabs.Length;
            for(int t = 0; t < len; ++t)
            {
                if(Tabs[t].Name == name)
                {
                    SetTab(t);
                    break;
                }
            }
        }

        /// <summary>
        /// Out-of-range indexes are ignored. TabView may be null, but TabButton is used without a
        /// check. The event compares names, so switching between two tabs that share a name raises
        /// nothing.
        /// </summary>
        public void SetTab(int index)
        {
            int len = Tabs.Length;
            if(index < 0 || index >= len)
            {
                return;
            }

            string lastSelected = SelectedTab;

            for(int t = 0; t < len; ++t)
            {
                TabData tab = Tabs[t];
                bool isActive = t == index;

                tab.TabButton.Selected = isActive;

                if(tab.TabView != null)
                {
                    tab.TabView.SetActive(isActive);
                }

                if(isActive == true)
                {
                    SelectedTab = tab.Name;
                }
            }

            if(SelectedTab != lastSelected && OnTabEnabled != null)
            {
                OnTabEnabled(SelectedTab);
            }
        }

    }
}
