using System;
using Lib.Engine.GameData;

namespace Game.Entity.Combat.CombatUI
{
	// The range display of one kind of weapon slot of a ship (ShipCombatUI keeps one per slot type);
	// context is the weapon component's context (its slotType gives the arc).
	public interface IShipCombatUI : IDisposable
	{
		bool Visible { set; }
		float Alpha { set; }

		void Init(Ship target, GameView gameView, IContext context, string viewport);
		void OnUpdate();
	}
}
