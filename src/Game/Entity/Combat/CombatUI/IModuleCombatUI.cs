using System;
using Game.Controllers.Interfaces;
using Game.Entity.Base;

namespace Game.Entity.Combat.CombatUI
{
	// The range display of one component equipped in a module (ModuleCombatUI keeps one per component).
	public interface IModuleCombatUI : IDisposable
	{
		bool Visible { set; }
		float Alpha { set; }

		void Init(Module targetModule, GameView gameView, IComponentController component, string viewport);
		void OnUpdate();
	}
}
