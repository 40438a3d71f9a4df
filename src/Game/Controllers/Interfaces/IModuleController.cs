using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Controllers.Interfaces
{
	// A module, in the base or in combat: its equipped components by slot, power and placement;
	// its components are told which module holds them (OnEquippedTo takes the module).
	public interface IModuleController : IComponentController
	{
		event Action<Vector2> OnPositionUpdated;

		List<EquipedComponent> EquipedComponents { get; }
		bool IsPowered { get; }
		bool IsPlacement { get; }

		IComponentController GetComponentInSlot(string slotId);
	}
}
