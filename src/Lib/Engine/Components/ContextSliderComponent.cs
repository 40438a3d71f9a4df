/*
 * Sets a UISlider's value from min, current and max context values. Start passes each setting
 * through SetupOptionalBindFloat to build the shared-builder bind string and fallbacks, then
 * caches the slider before base.Start. UpdateValue maps current onto 0..1 between min and max.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Slider")]
	[RequireComponent(typeof(UISlider))]
	public class ContextSliderComponent : ContextBindComponent
	{
		[SerializeField]
		private string MinValueContext = "0";
		[SerializeField]
		private string CurValueContext = "[cur]";
		[SerializeField]
		private string MaxValueContext = "1";

		#region NGUI Stuff
		private float mMinValue;
		private float mMaxValue = 1;
		private float mCurrentValue;
		#endregion

		private string mBindString;

		#region Overidden behaviours
		public override string GetBindString()
		{
			return mBindString;
		}

		protected override void Start()
		{
			// Build the bind string from the optional parameters
			System.Text.StringBuilder builder = StringUtil.SharedStringBuilder;
			// The shared builder is cleared so earlier contents don't leak into the bind string.
			builder.Length = 0;
			SetupOptionalBindFloat( builder, MinValueContext, out MinValueContext, out mMinValue, 0.0f );
			SetupOptionalBindFloat( builder, CurValueContext, out CurValueContext, out mCurrentValue, 0.0f );
			SetupOptionalBindFloat( builder, MaxValueContext, out MaxValueContext, out mMaxValue, 1.0f );
			
			mBindString = builder.ToString();
			
			mSlider = GetComponent<UISlider>();
			// The slider and bind string are ready before the base starts binding.
			base.Start();
		}

		protected override void UpdateValue( Context context)
		{
			float min = GetOptionalBindFloat( context, MinValueContext, mMinValue);
			float max = GetOptionalBindFloat( context, MaxValueContext, mMaxValue);
			float cur = GetOptionalBindFloat( context, CurValueContext, mCurrentValue);

			// Example: min 10, max 20, cur 15 gives 0.5; cur 25 gives 1.5, which is passed on
			// without clamping here.
			mSlider.value = (cur - min) / (max - min);
		}
		#endregion

		UISlider mSlider;
	}
}
