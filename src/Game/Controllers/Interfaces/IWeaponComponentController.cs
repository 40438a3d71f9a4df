namespace Game.Controllers.Interfaces
{
	// A weapon component: its range band, recomputed from the boosters of the module it is in.
	public interface IWeaponComponentController : IComponentController
	{
		float RangeMin { get; }
		float RangeMax { get; }

		void UpdateWeaponBoosters(IModuleController moduleController);
	}
}
