using System;

namespace Game.Entity.Combat.CombatUI
{
	// A weapon range arc drawn around a combat object (a round capped arc, or the fire-arc mesh of a
	// 2x2 module): placed each frame at the object's position with the weapon's range band.
	public interface ICappedArc : IDisposable
	{
		float Alpha { set; }

		void SetVisible(bool visible);
		void ArcUpdate(float x, float y, float minRange, float maxRange);
	}
}
