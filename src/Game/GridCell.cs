using Lib.Core.Math;

namespace Game
{
	// One cell of the 20x20 placement grid of GridPlacementManager: where it is, whether something stands
	// on it, and what the power grid and asteroids around it mean for placing a module there.
	public class GridCell
	{
		public Vec2 pos;

		// nothing (module or asteroid) stands on the cell
		public bool empty;

		// within reach of a powered module
		public bool powered;

		// next to an unpowered module, which a module placed here would connect
		public bool unpoweredModuleNeighbour;

		// an asteroid (bonus node) stands on the cell
		public bool asteroid;

		// beside an asteroid
		public bool asteroidNeighbour;
	}
}
