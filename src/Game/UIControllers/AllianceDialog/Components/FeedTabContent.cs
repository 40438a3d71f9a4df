/*
 * Tab page that shows the alliance activity feed. Start hands the alliance controller's feed
 * manager and the scroll bar to the feed controller, then asks the base for older feed events,
 * starting from the earliest event received. The request is made only after the initial events
 * have arrived, and the controller's FullFeedRequested flag keeps later instances from sending it
 * again.
 */
using UnityEngine;
using Game.Entity;
using Lib.Core.Utils;
using Game.UIControllers.PlayerSettingsDialog.Components.Feed;
using Game.Controllers;
using Assets.Game.Src.Game.Comms.Messages;
using Game.UIControllers.Common.Tab;

namespace Game.UIControllers.AllianceDialog.Components
{
    class FeedTabContent : TabContent
    {
        [SerializeField]
        private PlayerFeedController mFeedController;
        [SerializeField]
        private UIScrollBar mFeedScroll;

        private void Start()
        {
            mFeedController.Init(Singleton<RootView>.Inst.AllianceControl.FeedManager, mFeedScroll);

            if (mTab != null)
            {
                mTab.OnTabOpenedEvent += TabOpened;
            }


            AllianceController c = Singleton<RootView>.Inst.AllianceControl;
            if (!c.FullFeedRequested && c.InitialFeedEventsReceived)
            {
                Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseRequestFeed(c.EarliestReceivedEvent));
                c.FullFeedRequested = true;
            }
        }

        private void Awake()
        {
        }

        private void OnDestroy()
        {
            if (mTab != null) mTab.OnTabOpenedEvent -= TabOpened;
        }

        private void TabOpened(Tab t, bool opened)
        {

        }
    }
}
