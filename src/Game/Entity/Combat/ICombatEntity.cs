using Game.Controllers;

namespace Game.Entity.Combat
{
	// An entity that takes part in a battle (a ship, a module of the defending base): beams and
	// other combat visuals find their owner's model through it.
	public interface ICombatEntity
	{
		ObjectController Controller { get; }
	}
}
