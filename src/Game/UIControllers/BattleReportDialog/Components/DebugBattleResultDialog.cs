/*
 * Inspector-only component that holds a reference to a battle result dialog and a multiline JSON
 * text. It declares no methods.
 */
using Game.Controllers.Base;
using Game.Descriptor;
using Lib.Core.Logging;
using Lib.Core.Process;

using UnityEngine;

namespace Game.UIControllers.BattleReportDialog.Components
{
    public class DebugBattleResultDialog : MonoBehaviour
    {
        #region Fields

        [SerializeField]
        BattleResultDialogController Controller;

        [SerializeField]
        [Multiline(10)]
        string JSONData;

        #endregion
    }
}
