/*
 * Keeps the client-side view of a base's missions in step with server events and exposes commands
 * that act on missions. DispatchEvent routes event messages by their third token and passes
 * unknown codes to the base class. The handlers notify UI subscribers through delegate fields and
 * build up a list of completed mission ids. OnBasePropertySet copies the completed count into the
 * root HUD context and, for mission-keyed properties, links each mission to its definition and
 * first ship, doing this only once per mission. The command methods send this object's Id and a
 * mission id through the controller's comms, and do nothing when there is no controller or comms.
 */
#region

using System;
using System.Collections.Generic;
using Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;

#endregion

namespace Game.Controllers.Base
{
    public class MissionsController : BaseObjectController
    {
        /// <summary>
        /// Created on the first "mis" event, so it stays null until then. This class only ever adds
        /// to it.
        /// </summary>
        private List<string> mCompletedMissionIds;

        /// <summary>
        ///     When missions are started/collected
        /// </summary>
        public Action OnMissionsChanged;

        /// <summary>
        ///     Completed Missions (ready for collection)
        /// </summary>
        public Action<List<string>> OnCompletedMissionsChanged;

        /// <summary>
        ///     Mission resources storage limit reached
        /// </summary>
        public Action<string> OnMissionStorageWarning;

        /// <summary>
        /// Returns the live list rather than a copy, and returns null before any completed-missions
        /// event has arrived.
        /// </summary>
        public List<string> CompletedMissionIds
        {
            get { return mCompletedMissionIds; }
        }

        /// <summary>
        /// Subscribers may be absent, so the delegate is checked for null before it is invoked.
        /// </summary>
        private void InformMissionChanged()
        {
            if (OnMissionsChanged != null)
            {
                OnMissionsChanged();
            }
        }

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
        }

        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            // The server's completed value is mirrored into the root context, where HUD bindings
            // can read it.
            if (name == "completed")
            {
                Context.Root["hud.missionstocollect"] = value;
            }
            else if (name.Contains("MIS_") || name.Contains("SCRIPT_"))
            {
                // Fill in the mission type
                var index = name.IndexOf('.');

                // The key must have the form "<missionId>.<field>", for example "MIS_12.state"
                // gives "MIS_12". A key with no dot, or one that starts with a dot, is ignored.
                // The MIS_/SCRIPT_ test matches anywhere in the name, not just at the start.
                if (index > 0)
                {
                    string missionId = name.Substring(0, index);
                    Context missionContext = CurrentContext.Get(missionId);

                    var missionType = missionContext.GetRawValue("type") as string;

                    // An existing type means the mission was already linked, so later property
                    // updates for the same mission skip the linking work.
                    if (!string.IsNullOrEmpty(missionType))
                    {
                        return;
                    }

                    // The type field is set to a reference string pointing at the mission's
                    // definition. The Exists call below reads it back as a Context.
                    missionContext["type"] =
                        StringUtil.EmptyStringBuilder.Append(">/missions.").Append(missionId).ToString();

                    // hasShip and ship are reset before the lookup so that no earlier ship link
                    // survives when the definition has no ship.
                    missionContext["hasShip"] = 0;
                    missionContext.ClearData("ship");

                    // If the type reference does not resolve to a Context, the mission keeps
                    // hasShip = 0.
                    var missionTypeContext = missionContext.Exists("type") as Context;

                    if (missionTypeContext != null)
                    {
                        string missionTypeShip;
                        if (missionTypeContext.TryGetValue("ship", out missionTypeShip) &&
                            !string.IsNullOrEmpty(missionTypeShip))
                        {
                            // NOTE: For now only support first instance of ship
                            int index2 = missionTypeShip.IndexOf(',');

                            // A ship is only linked when the list has a comma after a non-empty
                            // first entry. For example, "S1,S2" links S1, but a lone "S1" (no
                            // comma) gives -1 and hasShip stays 0.
                            if (index2 > 0)
                            {
                                string shipId = missionTypeShip.Substring(0, index2);

                                missionContext["hasShip"] = 1;

                                missionContext["ship"] =
                                    StringUtil.EmptyStringBuilder.Append(">/objects.").Append(shipId).ToString();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// tokens[2] holds the event code and later tokens carry its arguments. The method returns
        /// true when the code is handled here, and otherwise returns what the base dispatcher
        /// returns.
        /// </summary>
        public override bool DispatchEvent(string[] tokens)
        {
            switch (tokens[2])
            {
                case "mis":
                {
                    ResponseOnCompletedMissions(tokens);
                }
                    break;

                case "ms":
                {
                    ResponseOnMissionStorageLimitWarning(tokens[3]);
                }
                    break;

                case "am":
                {
                    ResponseOnActiveMissionsChanged();
                }
                    break;

                case "mcn":
                {
                    ResponseOnMissionClaimedAcknowledged();
                }
                    break;

                case "mds":
                {
                    ResponseOnMissionDataSent();
                }
                    break;

                default:
                    return base.DispatchEvent(tokens);
            }

            return true;
        }

        /// <summary>
        /// Ids from tokens[3] onward are added if not already present. The callback fires only when
        /// at least one id was new. For example, with [A] stored and incoming A,B, B is added and
        /// subscribers get [A,B] once. They receive the live list.
        /// </summary>
        private void ResponseOnCompletedMissions(string[] tokens)
        {
            if (mCompletedMissionIds == null)
            {
                mCompletedMissionIds = new List<string>();
            }

            bool updated = false;

            for (int i = 3, n = tokens.Length; i < n; i++)
            {
                if (!mCompletedMissionIds.Contains(tokens[i]))
                {
                    mCompletedMissionIds.Add(tokens[i]);
                    updated = true;
                }
            }

            if (updated && OnCompletedMissionsChanged != null)
            {
                OnCompletedMissionsChanged(mCompletedMissionIds);
            }
        }

        private void ResponseOnMissionStorageLimitWarning(string missionId)
        {
            if (OnMissionStorageWarning != null)
            {
                OnMissionStorageWarning(missionId);
            }
        }

        /// <summary>
        /// Active-mission changes, claim acknowledgements and mission-data messages all raise the
        /// same change notification.
        /// </summary>
        private void ResponseOnActiveMissionsChanged()
        {
            InformMissionChanged();
        }

        private void ResponseOnMissionClaimedAcknowledged()
        {
            InformMissionChanged();
        }

        private void ResponseOnMissionDataSent()
        {
            InformMissionChanged();
        }

        /// <summary>
        /// Like the other commands below, this does nothing, with no feedback, when there is no
        /// controller or comms object to send through.
        /// </summary>
        public void TriggerMissionScript(string missionId)
        {
            if (Controller == null || Controller.BaseComms == null)
            {
                return;
            }

            Controller.BaseComms.Trigger(Id, missionId);
        }

        public void CancelMissionScript(string missionId)
        {
            if (Controller == null || Controller.BaseComms == null)
            {
                return;
            }

            Controller.BaseComms.CancelProcess(Id, missionId);
        }

        public void CollectMission(string missionId)
        {
            if (Controller == null || Controller.BaseComms == null)
            {
                return;
            }

            // The false flag is the only difference from ForceCollectMission, which sends the same
            // claim with true.
            Controller.BaseComms.ClaimMission(Id, missionId, false);
        }

        public void ForceCollectMission(string missionId)
        {
            if (Controller == null || Controller.BaseComms == null)
            {
                return;
            }

            Controller.BaseComms.ClaimMission(Id, missionId, true);
        }

        public void MarkAsRead(string missionId)
        {
            if (Controller == null || Controller.BaseComms == null)
            {
                return;
            }

            Controller.BaseComms.MarkRead(Id, missionId);
        }
    }
}
