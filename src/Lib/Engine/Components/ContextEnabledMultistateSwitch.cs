using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.UIControllers.Common.MultiStateButton;

namespace Lib.Engine.Components
{
	/// <summary>
	/// Based off of the regular MultiStateSwitch.  This one will instead enable/disable based on a bool
	/// </summary>
	[AddComponentMenu("Context/Context Enabled Multi State Switch")]
	[RequireComponent(typeof(MultiStateButton))]
	public class ContextEnabledMultistateSwitch : ContextConditionalComponent 
	{
		//array of conditions
		[SerializeField]
		protected ContextConditionBool[] Conditions;
		
		//the result to be used as default
		[SerializeField]
		private bool Default = true;

		/// <summary>
		/// Returns the conditions
		/// </summary>
		protected override ContextCondition[] AllConditions
		{
			get{ return Conditions; }
		}

		/// <summary>
		/// Returns the default result
		/// </summary>
		protected override object GetDefaultResult()
		{
			// Boxed as object so the shared conditional base can carry bool and string results
			// alike.
			return Default;
		}

		/// <summary>
		/// sets the correct result - hopefully it's a bool
		/// </summary>
		protected override void SetResult(Context context, object value)
		{
			DebugUtils.Assert(value is bool);
			// The button is looked up on first use rather than cached up front; RequireComponent
			// keeps one on this GameObject.
			if (mMultiStateButton == null)
				mMultiStateButton = GetComponent<MultiStateButton>();

			// A value that is not a bool throws InvalidCastException at this cast, whatever the
			// assert above does.
			mMultiStateButton.ButtonEnabled = (bool)value;
		}

		private MultiStateButton mMultiStateButton;
	}
}
