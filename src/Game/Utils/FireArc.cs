namespace Game.Utils
{
	// A weapon's field of fire in server coordinates: the weapon's position (x, y), its facing
	// (dirx, diry, normalised), the cosine of the half-angle (cosa), the normalised left and right
	// edge directions (equal when the arc is the whole circle), the range band and the radius of
	// the owner. Tested by IntersectUtils and Ship/Module.CheckInFireArc.
	public struct FireArc
	{
		public float x;
		public float y;
		public float dirx;
		public float diry;
		public float cosa;
		public float leftEdgeX;
		public float leftEdgeY;
		public float rightEdgeX;
		public float rightEdgeY;
		public float minRange;
		public float maxRange;
		public float ownerRadius;
	}
}
