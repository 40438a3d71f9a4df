namespace Game.Controllers.Base
{
	// A resource bonus node on the base grid (one cell); production modules next to it reach it
	// with their mining arm.
	public class BonusNodeController : BaseGridPositionableController
	{
	}
}
