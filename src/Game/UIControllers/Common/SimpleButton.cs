/*
 * Bundles a MultiStateButton with its context path and label components; SetEnabled passes the
 * enabled state on to the button.
 */
using Lib.Engine.Components;
using UnityEngine;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.Common
{
    public class SimpleButton : MonoBehaviour
    {
        public ContextPathComponent PathComponent;
        public ContextLabelComponent LabelComponent;

        public MultiStateButton.MultiStateButton Button;

        public void SetEnabled( bool e )
        {
            Button.ButtonEnabled = e;
        }
    }
}
