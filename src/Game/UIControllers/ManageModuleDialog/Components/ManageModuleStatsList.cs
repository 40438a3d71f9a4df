using Game.Controllers.Base;
using Game.Controllers.Interfaces;
using Game.UIControllers.Common;

namespace Game.UIControllers.ManageModuleDialog.Components
{
	/// <summary>
	/// The stats list of the manage-module dialog: shows how the module's stats (the ones its
	/// EditModuleController keeps "_var"/"_neg"/"_delta"/"_default" values for) change as the
	/// player equips components.
	/// </summary>
	public class ManageModuleStatsList : ModifiableStatsList
	{
		private static readonly string[] MODULE_STATS = new string[] { "dps", "shield_health", "totalHealth", "maxFleetMass" };

		private ModuleController mModuleController;

		public override void SetController(BaseObjectController controller)
		{
			// Let go of the previous module before the base class registers with the new one.
			DeregisterControllerEvents();
			mModuleController = controller as ModuleController;
			mModifiableValues = MODULE_STATS;
			base.SetController(controller);
			CacheStatsList();
		}

		protected override void RegisterControllerEvents()
		{
			if (mModuleController != null)
			{
				mModuleController.OnEquipmentChange += OnEquipChange;
			}
		}

		protected override void DeregisterControllerEvents()
		{
			if (mModuleController != null)
			{
				mModuleController.OnEquipmentChange -= OnEquipChange;
			}
		}

		private void OnEquipChange(EquipedComponent oldComponent, EquipedComponent newComponent)
		{
			UpdateStatsListVariation();
		}
	}
}
