namespace Game.Controllers.Interfaces
{
	// The side of a production module on which its mining arm reaches an adjacent bonus node.
	public enum MiningArmDirection
	{
		None,
		LeftTop,
		LeftBottom,
		RightTop,
		RightBottom
	}
}
