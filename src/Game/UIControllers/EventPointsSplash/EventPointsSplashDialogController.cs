/*
 * Types out the gained points as "+N" and closes itself once the typing has finished and
 * CloseTimer has run down.
 */
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.Entity.UI.UIManagement;

using UnityEngine;


namespace Game.UIControllers.EventPointsSplash
{
    public class EventPointsSplashDialogController : DialogController
    {
        [SerializeField]
        private TypeWriterTextComponent PointsLabel = null;

        [SerializeField]
        private float CloseTimer;


        public void Init(int points)
        {
            // For 250 points this writes "+" followed by "250" after FormatNumberPlacesStr has
            // formatted it.
            PointsLabel.Write("+" + points.ToString().FormatNumberPlacesStr());
        }


        private void Update()
        {
            if ( !PointsLabel.IsTyping )
            {
                // The countdown only runs after typing ends, so CloseTimer is the number of
                // seconds the finished text stays on screen.
                CloseTimer -= Time.deltaTime;

                if (CloseTimer <= 0)
                {
                    Close();
                }
            }
        }
    }
}
