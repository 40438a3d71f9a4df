/*
 * Holds the mission id the dialog was opened for. StartMissionId stays empty unless Init receives
 * a non-empty id.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.AccordionList;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;

public class MissionsDialogController : DialogController {
    //Members
    private string mStartMission = string.Empty;

    public string StartMissionId
    {
        get { return mStartMission; }
    }

    private void Start()
    {
    }

    private void Update()
    {
    }

    public void Init(string missionId)
    {
        // A null or empty id leaves any previously stored id unchanged.
        if (!string.IsNullOrEmpty(missionId))
        {
            mStartMission = missionId;
        }
    }
}
