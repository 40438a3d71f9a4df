/*
 * Text entity that takes its click callback from AddAction. Its display state puts disabled first,
 * then pressed, else the state from Text. Leaving the button clears the pressed option and
 * refreshes state before the base leave handling.
 */
using Lib.Core.Process;
using Lib.Engine.Descriptor.UI;
using Lib.Engine.Entity.Mode;

namespace Lib.Engine.Entity.UI
{
	public class Button : Text
	{
		public Button() : base() 
		{
			// Nothing
		}

		public Call OnClick;
		
		public static string STATE_PRESSED = "pressed";

		public override string CurrentState {
			get {
				if (IsDisabled) {
					return Visual.STATE_DISABLED;
				}

                string state = base.CurrentState;

				if (IsPressed)
				{
					return STATE_PRESSED;
				}
				if (state != Visual.STATE_NORMAL)
				{
					return state;
				}
				return state;
			}
		}

		public override void Dispose()
		{
			base.Dispose();
		}

		public override void AddAction(string action, Call doThis) {
			// Any other action name falls through to the base handling.
			if (action == "OnClick") {
				OnClick = doThis;
			} else {
				base.AddAction(action, doThis);
			}
		}

		public override bool OnLeave() {
			ClearOption(Option.Pressed);
			UpdateState();
			return base.OnLeave();
		}

		public override bool OnEnter() {
			return base.OnEnter();
		}
	}
}
