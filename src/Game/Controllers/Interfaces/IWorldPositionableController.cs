namespace Game.Controllers.Interfaces
{
	// An object placed freely in world coordinates (not on the base grid); its view is loaded
	// from the params prefab named by its descriptor.
	public interface IWorldPositionableController : IObjectController
	{
	}
}
