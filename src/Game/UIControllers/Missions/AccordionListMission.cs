/*
 * Controls one mission entry in an accordion list. On start it shows one of two objective
 * description objects, depending on the mission's "req.0" count. The claim and start buttons read
 * the mission id under the entry's context path and forward it to the first MissionsController
 * found.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.AccordionList;
using Game.UIControllers.ManageModuleDialog;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;
using Lib.Engine.GameData;

namespace Game.UIControllers.Missions
{
    public class AccordionListMission : AccordionListItem
    {
        [SerializeField] private GameObject mObjectivesDesc;
        [SerializeField] private GameObject mObjectivesDescWProgress;

        protected override void Start()
        {
            base.Start();

            // Start reads the context at the full path, while the button handlers prefix
            // mContextPath.Path themselves when reading from the root.
            Context missionContext = Context.Root.Get(mContextPath.FullContextPath);
            int missionsCount = 1;

            // Only a readable "req.0" changes the objects. For example, a value of 3 shows the
            // progress version and hides the plain one. A missing value leaves both objects as
            // they were.
            if (missionContext.TryGetValue("req.0", out missionsCount))
            {
                mObjectivesDesc.SetActive(missionsCount <= 1);
                mObjectivesDescWProgress.SetActive(missionsCount > 1);
            }
        }

        public void MissionClaimButtonClicked()
        {
            MissionsController missionsManager = RootView.Inst.BaseControl.FindFirstObj<MissionsController>();
            if (missionsManager != null) {
                string missionId;
                // The collect sound and the notification removal happen only after CollectMission
                // is called. A missing controller or an empty mission id does nothing.
                if (Context.Root.TryGetValue(mContextPath.Path + ".type.missionId", out missionId) && !string.IsNullOrEmpty(missionId)) {
                    missionsManager.CollectMission(missionId);
                    Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uicollect", null));
                    Singleton<RootView>.Inst.RemoveMissionsFromNotifications();
                }
            }
        }

        public void StartMissionButtonClicked()
        {
            MissionsController missionsManager = RootView.Inst.BaseControl.FindFirstObj<MissionsController>();
            if (missionsManager != null) {
                string missionId;
                if (Context.Root.TryGetValue(mContextPath.Path + ".type.missionId", out missionId) && !string.IsNullOrEmpty(missionId)) {
                    missionsManager.TriggerMissionScript(missionId);
                }
            }
        }
    }

}
