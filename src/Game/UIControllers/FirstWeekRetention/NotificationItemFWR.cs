/*
 * A notification item that, after base setup, binds its context path component to the HUD item's
 * context path and forces the object to pick up the new bindings.
 */
using Game.Descriptor;
using Game.UIControllers.PlayerFeed;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.FirstWeekRetention
{
    public class NotificationItemFWR : NotificationItem
    {
        public ContextPathComponent mContextPathComponent;

        public override void Init(HUDNotificationItem item, float dismissalTime, int currentIndex)
        {
            base.Init(item, dismissalTime, currentIndex);
            SetContextPath(item.ContextPath);
        }

        public void SetContextPath(string contextPath)
        {
            mContextPathComponent.gameObject.SetContext(contextPath);
            // The refresh makes the bindings re-read from the new path right away.
            gameObject.ForceUpdateContext();
        }
    }
}
