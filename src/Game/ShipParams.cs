using Lib.Engine.Params;

namespace Game
{
	// The tunable parameters on a ship type's params prefab ("GameAssets/<ship>/params.prefab"), from
	// which EntityManager.LoadParams builds the Ship entity.
	public class ShipParams : EntityParams
	{
		// side of the square around the ship that takes clicks (iso units)
		public float ClickableSize;
		// scale of the selection effect drawn under the ship
		public float SelectionEffectSize = 1.0f;
		// how far the ship banks when it turns (degrees), and how fast it banks and levels out
		public float RollRange;
		/// <summary>
		/// Neither field has a default, so a prefab that leaves them unset gets 0.
		/// </summary>
		public float RollSpeed;

		// the effects of the ship's states (exhaust, damage, radar, destroyed...), each at a slot of the mesh
		public FxPlacementParam3D[] FxPlacements;
	}
}
