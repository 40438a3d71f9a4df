/*
 * Holds one alliance invite's viewed flag and alliance id from base properties. On an "iv" event
 * it raises the static OnNewAllianceInvite with itself and removes that alliance from the alliance
 * controller's requested list.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Entity;

namespace Game.Controllers.Base
{
    public class BaseAllianceInviteController : BaseObjectController
    {
        /// <summary>
        /// Static, so it is shared by every invite; subscribers receive the instance that raised
        /// it.
        /// </summary>
        public static event Action<BaseAllianceInviteController> OnNewAllianceInvite;

        bool mViewed = false;
        public bool Viewed
        {
            get { return mViewed; }
        }

        string mAllianceId = string.Empty;
        public string AllianceId
        {
            get { return mAllianceId; }
        }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            switch (name)
            {
                case "viewed":
                    // The value must be a boxed int, and any non-zero value counts as viewed.
                    mViewed = (0 != (int)value);
                    break;
                case "alliance":
                    mAllianceId = (string)value;
                    break;
            }
        }

        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case "iv":
                    if (OnNewAllianceInvite != null) {
                        OnNewAllianceInvite(this);
                    }
                    // Uses the last "alliance" property, or an empty string if none has arrived
                    // yet.
                    RootView.Inst.AllianceControl.RemoveFromRequested(mAllianceId);
                    return true;
            }
            return base.DispatchEvent(tokens);
        }
    }
}
