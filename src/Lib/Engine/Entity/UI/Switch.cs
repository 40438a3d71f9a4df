namespace Lib.Engine.Entity.UI
{
    /// <summary>
    /// A switch button
    /// - Supports toggle display for selected / default state
    /// </summary>
	class Switch : Button
	{
		public Switch() : base() {
			// Nothing
		}
		
		public override void Select() {
			SetOption(Option.Selected);
		}

		public override void Unselect() {
			ClearOption(Option.Selected);
		}

		public override string CurrentState {
			get {
				if (IsDisabled) {
					return Visual.STATE_DISABLED;
				}

                string state = base.CurrentState;
				// Unselected states get an "off" prefix, e.g. "pressed" becomes "offpressed". The
				// disabled state is returned without the prefix.
				return IsSelected ? state : "off" + state;
			}
		}
	}
}
