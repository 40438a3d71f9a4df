/*
 * Switches one context menu button between inviting a player and viewing their alliance, based on
 * the local user's alliance state, and sets a MultiStateButton state when one is attached.
 */
using Game.Entity;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ContextMenu.Components
{
    public class ContextMenuAllianceButton : MonoBehaviour
    {
        [SerializeField]
        ContextMenuButton mButton;

        public void UpdateState(string playerId, string targetAllianceId)
        {
            if (mButton != null)
            {
                var inAlnControl = mButton.GetComponent<global::Game.UIControllers.Common.MultiStateButton.MultiStateButton>();
				bool validAlliance = targetAllianceId != global::Game.Controllers.Base.BaseAllianceController.INVALID_ALLIANCE_ID;
                // Invite mode applies when the user is in an alliance and the target has none, and
                // the button is disabled once an invite is pending. Otherwise the button offers to
                // view the alliance and is enabled only for a valid target alliance.
                if (Singleton<RootView>.Inst.AllianceControl.IsInAlliance && !validAlliance)
                {
                    bool inviteSent = Singleton<RootView>.Inst.AllianceControl.HasUserInvitedPlayer(playerId);
					mButton.Label = Context.Root.Process(inviteSent ? "[/s.contextbutton_invite_sent]" : "[/s.contextbutton_invite]");
					mButton.EnableButton(!inviteSent);
					if (inAlnControl)
						inAlnControl.SetState("invite");
                }
                else
                {
					mButton.Label = Context.Root.Process("[/s.contextbutton_viewalliance]");
					mButton.EnableButton(validAlliance);
					if (inAlnControl)
						inAlnControl.SetState("info");
                }
            }
        }
    }
}
