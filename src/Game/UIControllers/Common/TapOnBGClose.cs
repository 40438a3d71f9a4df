using UnityEngine;
using Lib.Engine.Entity.UI.UIManagement;

namespace Game.UIControllers.Common
{
    public class TapOnBGClose : MonoBehaviour
    {

        public DialogController mDialog;

        /// <summary>
        /// NGUI calls this on press and on release; isPressed is not checked, so both can reach
        /// Close.
        /// </summary>
        public void OnPress(bool isPressed)
        {
            //If a tap happens and the mDialog is flagged to close on click, close the dialog
            if (mDialog.CanCloseOnBackgroundClick)
                mDialog.Close();
        }

    }
}
