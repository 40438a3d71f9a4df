namespace Game.Controllers
{
	// What a battle is fought between: decided from the first full state (a base state among the
	// players makes it Fleet2Base). Fleet: a fleet battle in open space, whose background is the
	// sector's combat background rather than a planet.
	public enum CombatType
	{
		None,
		Fleet,
		Fleet2Fleet,
		Fleet2Base
	}
}
