/*
 * Abstract base that maps a numeric context value to the first matching entry of Ranges. Start
 * gets the bind string from GenerateBindString, which subclasses extend to bind extra references.
 * UpdateValue reads the current value and can normalise it between min and max. It then passes the
 * first range whose inclusive Min..Max holds it to SetRangeResult, or the default result if none
 * matches.
 */
using UnityEngine;
using System.Text;

using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("")]
	public abstract class ContextRangeComponent<T, RangeType> : ContextBindComponent
		where RangeType : Range<T>
	{
		#region Properties
		[SerializeField]
		private string CurValueContext = "[cur]";

		[SerializeField]
		private bool NormalizeValue = false;
		[SerializeField]
		private string MinValueContext = "0";
		[SerializeField]
		private string MaxValueContext = "1";


		public RangeType[] Ranges;
		#endregion

		#region Overidden behaviours
		public override string GetBindString()
		{
			return mBindString;
		}
		
		protected override void Start()
		{
			mBindString = GenerateBindString(StringUtil.EmptyStringBuilder).ToString();
			base.Start();
		}

		protected virtual StringBuilder GenerateBindString(StringBuilder builder)
		{
			// Build the bind string from the optional parameters
			SetupOptionalBindFloat( builder, CurValueContext, out CurValueContext, out mCurrentValue, 0.0f );

			// Min and max are only bound when normalising.
			if (NormalizeValue)
			{
				SetupOptionalBindFloat( builder, MinValueContext, out MinValueContext, out mMinValue, 0.0f );
				// The max fallback here is 0, unlike the 1 used by the other components.
				SetupOptionalBindFloat( builder, MaxValueContext, out MaxValueContext, out mMaxValue, 0.0f );
			}

			return builder;
		}

		protected override void UpdateValue(Context context)
		{
			float value = GetOptionalBindFloat( context, CurValueContext, mCurrentValue);
			
			if (NormalizeValue)
			{
				float min = GetOptionalBindFloat( context, MinValueContext, mMinValue);
				float max = GetOptionalBindFloat( context, MaxValueContext, mMaxValue);
				DebugUtils.Assert(Mathf.Abs(max - min) > float.Epsilon, "Min (", min, ") should not equal max (", max, "). Game Object: ", this.gameObject.name);
				
				// Example: min 10, max 30, value 25 gives 0.75.
				value = (value - min) / (max - min);
			}
			
			int len = Ranges.Length;
			for (int i = 0; i < len; ++i)
			{
				RangeType range = Ranges[i];
				// Bounds are inclusive and order matters: with [0,0.5] and [0.5,1], a value of 0.5
				// picks the first.
				if (value >= range.Min && value <= range.Max)
				{
					SetRangeResult(context, range.Value);
					return;
				}
			}
			// Also reached when Ranges is empty.
			SetRangeResult(context, GetDefaultRangeResult());
		}

		protected abstract T GetDefaultRangeResult();
		
		protected abstract void SetRangeResult(Context context, T value);
		#endregion

		#region Helpers
		private float mCurrentValue;
		private float mMinValue;
		private float mMaxValue;
		private string mBindString;
		#endregion
	}
}
