namespace Game.Entity.Base
{
	// A cell that power lines may not cross: the centre of a minefield (no connection) or of a bonus node
	// (bridged by a power arm), in grid coordinates.
	public class PowerGridObstacle
	{
		public readonly float x;
		public readonly float y;
		private PowerGridLink.BlockedTypes mBlockType;

		public PowerGridObstacle(float x, float y, PowerGridLink.BlockedTypes blockType)
		{
			this.x = x;
			this.y = y;
			mBlockType = blockType;
		}

		public PowerGridLink.BlockedTypes BlockType
		{
			get { return mBlockType; }
		}
	}
}
