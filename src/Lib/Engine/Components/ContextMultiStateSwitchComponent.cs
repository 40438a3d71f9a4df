/*
 * Supplies string conditions and a string default to the conditional base. SetResult switches the
 * MultiStateButton on the same object to the resulting state name.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.UIControllers.Common.MultiStateButton;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Multi State Switch")]
	[RequireComponent(typeof(MultiStateButton))]
	public class ContextMultiStateSwitchComponent : ContextConditionalComponent 
	{
		//array of conditions
		[SerializeField]
		protected ContextConditionString[] Conditions;

		//the result to be used as default
		[SerializeField]
		private string Default = string.Empty;

		protected override ContextCondition[] AllConditions
		{
			get{ return Conditions; }
		}

		protected override object GetDefaultResult()
		{
			return Default;
		}

		protected override void SetResult(Context context, object value)
		{
			DebugUtils.Assert(value is string);
			// The button is fetched on first use and cached.
			if (mMultiStateButton == null)
				mMultiStateButton = GetComponent<MultiStateButton>();

			// The assert only checks the type; any value reaching this line is converted with
			// ToString.
			string setState = value.ToString();
			mMultiStateButton.SetState( setState );
		}

		private MultiStateButton mMultiStateButton;
	}
}
