/*
 * A tooltip component that removes itself in Awake. Its other members give the base conditional
 * component a list of conditional strings and a fallback string. They also track whether it has
 * asked the shared tooltip controller to show, so that disabling or destroying it can withdraw
 * that request through the same controller.
 */
namespace Game.UIControllers.Tooltip
{
	using System;
	using System.Text;

	using global::Game.Entity;

	using global::Game.Utils;

	using Lib.Core.Logging;
	using Lib.Core.Utils;
	using Lib.Engine.Components;
	using Lib.Engine.GameData;

	using UnityEngine;

	[AddComponentMenu("Context/Context Conditional Tooltip")]
	public sealed class ContextConditionalTooltip : ContextConditionalComponent
	{
		#region Static Fields

		private static Logger log = Log.GetLoggerForClass(typeof(ContextConditionalTooltip));

		#endregion

		#region Serialized Fields

		[SerializeField]
		private ContextConditionString[] Conditions;

		[SerializeField]
		private string Default;

		#endregion

		#region Fields

		private bool mShowingTooltip;

		private TooltipUIController mTooltip;

		#endregion

		#region Properties

		protected override ContextCondition[] AllConditions
		{
			get
			{
				return this.Conditions;
			}
		}

		#endregion

		#region Methods

		protected override void Awake()
		{
			// We don't want this doing anything since it has no bind so it breaks the tooltip on mouse events.
			UnityEngine.Object.Destroy(this);
		}

		protected override void OnDestroy()
		{
			this.HideTooltipIfVisible();

			base.OnDestroy();
		}

		protected override void OnDisable()
		{
			this.HideTooltipIfVisible();

			base.OnDisable();
		}

		protected override object GetDefaultResult()
		{
			return this.Default;
		}

		/// <summary>
		/// The flag is cleared before ClearTooltip, so when OnDisable and then OnDestroy both run,
		/// the second call finds nothing to hide.
		/// </summary>
		private void HideTooltipIfVisible()
		{
			if (this.mShowingTooltip && this.mTooltip != null)
			{
				this.mShowingTooltip = false;
				this.mTooltip.ClearTooltip(this);
				this.mTooltip = null;
			}
		}

		protected override StringBuilder SetupAdditionalBinds(StringBuilder builder)
		{
			return base.SetupAdditionalBinds(builder);
		}

		protected override void SetResult(Context context, object value)
		{
		}

		public void OnTooltip(bool show)
		{
			if (this.mShowingTooltip != show)
			{
				// Prefers the controller stored when showing, so hiding reaches the same
				// controller the message was shown on.
				TooltipUIController tooltip = this.mTooltip != null ? this.mTooltip : Singleton<RootView>.Inst.Tooltip;

				// With no controller the flag stays as it was, so a later call with the same value
				// tries again.
				if (tooltip == null)
				{
					return;
				}

				this.mShowingTooltip = show;

				if (show)
				{
					this.mTooltip = tooltip;
					this.RefreshContext();
				}
				else
				{
					// ClearTooltip acts only if this component is still the tooltip's caller, so
					// hiding does not close a message another caller has shown since.
					tooltip.ClearTooltip(this);
					this.mTooltip = null;
				}
			}
		}

		#endregion
	}
}
