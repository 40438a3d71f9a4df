/*
 * Holds a weapon component's minimum and maximum range, read from its type configuration at Init
 * with 0 as the default for each. UpdateWeaponBoosters recomputes both through the owning module's
 * CalculateRange whenever the weapon type has a boost category.
 */
using Game.Controllers.Interfaces;
using game.combat.comms;
using Lib.Core.Logging;

namespace Game.Controllers.Base
{
	class WeaponComponentController : ComponentController, IWeaponComponentController
	{
		private static Logger log = Log.GetLoggerForClass(typeof(WeaponComponentController));
		
		private float mRangeMin;
		private float mRangeMax;
		
		public float RangeMin
		{
			get { return mRangeMin; }
			set { mRangeMin = value; }
		}
		
		public float RangeMax
		{
			get { return mRangeMax; }
			set { mRangeMax = value; }
		}
		
		public ComponentState.FireStatus FireStatus
		{
			get { return ComponentState.FireStatus.IDLE; }
			set {}
		}

		public override void Init( BaseController controller, string context, bool isPlacement )
		{
			base.Init (controller, context, isPlacement);
			// A missing rangeMin or rangeMax in the type configuration leaves that range at 0.
			if(!CurrentContext.TryGetValue("type.rangeMin", out mRangeMin))
			{
				mRangeMin = 0f;
			}
			if(!CurrentContext.TryGetValue("type.rangeMax", out mRangeMax))
			{
				mRangeMax = 0f;
			}
		}
		
		/// <summary>
		/// The module controller must be a ModuleController; the cast throws InvalidCastException
		/// for any other implementation.
		/// </summary>
		public void UpdateWeaponBoosters(IModuleController moduleController)
		{
			string category;
			if(CurrentContext.TryGetValue("type.boostCategory", out category))
			{
				// Both ranges are reloaded from configuration first, so each call starts from the
				// configured values rather than from a previous result.
				CurrentContext.TryGetValue("type.rangeMin", out mRangeMin);
				CurrentContext.TryGetValue("type.rangeMax", out mRangeMax);
				((ModuleController)moduleController).CalculateRange(category, ref mRangeMin, ref mRangeMax);
			}
		}
	}
}
