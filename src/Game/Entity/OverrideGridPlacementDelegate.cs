using Lib.Core.Math;

namespace Game.Entity
{
	/// <summary>
	/// A script's say in where a newly placed module goes on the base grid: returns true with the
	/// chosen grid position, or false to leave the choice to the placement manager.
	/// </summary>
	public delegate bool OverrideGridPlacementDelegate(global::Game.GridPlacementManager placementManager, global::Game.Entity.Base.Module module, out Vec2 pos);
}
