namespace Game.Controllers.Interfaces
{
	// A resource-producing module whose mining arm points at an adjacent bonus node.
	public interface IProductionModuleController : IModuleController
	{
		MiningArmDirection MiningArmDirection { get; }
		bool MiningArmActive { get; }
	}
}
