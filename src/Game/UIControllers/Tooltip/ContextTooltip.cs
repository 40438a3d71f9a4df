namespace Game.UIControllers.Tooltip
{
	using Lib.Core.Logging;
	using Lib.Engine.Components;
	using Lib.Engine.GameData;

	using UnityEngine;

	[AddComponentMenu("Context/Context Tooltip String")]
	public sealed class ContextTooltip : ContextBindComponent
	{
		#region Static Fields

		private static Logger log = Log.GetLoggerForClass(typeof(ContextTooltip));

		#endregion

		#region Serialized Fields

		[SerializeField]
		private string TooltipText = string.Empty;

		#endregion

		#region Public Methods

		public void OverrideTooltipText(string value)
		{
			this.TooltipText = value;
		}

		#endregion

		#region Methods

		protected override void Start()
		{
			// We don't want this doing anything since it has no bind so it breaks the tooltip on mouse events.
			UnityEngine.Object.Destroy(this);
		}

		/// <summary>
		/// An empty bind means no context value is ever bound here.
		/// </summary>
		public override string GetBindString()
		{
			return string.Empty;
		}

		protected override void UpdateValue(Context context)
		{
		}

		#endregion
	}
}
