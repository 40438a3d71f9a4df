/*
 * Dialog controller holding the console's output list and input field, and declaring the close and
 * console-command events.
 */
using System;
using Lib.Engine.Entity.UI.UIManagement;

namespace Lib.Engine.Components
{
    public class DebugConsoleComponent : DialogController
    {
        public UITextList OutputList;
        public UIInput InputText;

        public event Action OnCloseEvent;

        public event Action<string> OnConsoleEvent;
    }

}
