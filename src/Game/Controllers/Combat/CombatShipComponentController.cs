namespace Game.Controllers.Combat
{
	// A component of a ship in battle (kind "CombatShipComponent"): weapons and equipment alike are created
	// by their ship from its component states and equipped into the ship's slots. It behaves as a turret:
	// fire messages and fire status changes, its range band from its type (a ship holds no boosters);
	// OnEquippedTo links it to its ship ("ship", "slotId", "fullSlotId" in its context).
	public class CombatShipComponentController : CombatTurretComponentController
	{
	}
}
