namespace Game.Controllers.Interfaces
{
	// Anything that can be equipped into a slot (components, ships in a fleet, modules).
	public interface IComponentController : IObjectController
	{
		bool IsShield { get; }
		bool DoIdleAnimation { get; }

		void OnEquippedTo(IComponentController obj, string slotId);
	}
}
