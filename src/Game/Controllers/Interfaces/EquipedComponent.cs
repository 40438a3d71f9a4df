namespace Game.Controllers.Interfaces
{
	// A component (weapon, armour, ship...) equipped into a named slot of its owner (a module,
	// a fleet, a ship); owners keep a list of these and replace the entry when a slot is re-equipped.
	public class EquipedComponent
	{
		private readonly string mSlotId;
		private readonly IComponentController mComponent;

		public EquipedComponent(string slotId, IComponentController component)
		{
			mSlotId = slotId;
			mComponent = component;
		}

		public string SlotId
		{
			get { return mSlotId; }
		}

		public IComponentController Component
		{
			get { return mComponent; }
		}
	}
}
