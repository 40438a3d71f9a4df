/*
 * Label variant of the range base. The base picks the range containing the current value, and
 * SetRangeResult writes that range's text, or DefaultText, to the UILabel after context
 * processing. GenerateBindString adds any range or default text containing '[' to the bind string,
 * so values those texts reference also cause updates.
 */
using UnityEngine;

using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Label Text From Range")]
	[RequireComponent(typeof(UILabel))]
	public class ContextLabelFromRangeComponent : ContextRangeComponent<string, RangeString>
	{
		#region Properties
		[SerializeField]
		private string DefaultText = string.Empty;
		#endregion

		#region Overidden behaviours
		protected override void Awake()
		{
			// The label is cached before base.Awake, ready for any update the base triggers.
			mLabel = GetComponent<UILabel>();

			base.Awake();
		}

		protected override System.Text.StringBuilder GenerateBindString(System.Text.StringBuilder builder)
		{
			builder = base.GenerateBindString(builder);

			int len = Ranges.Length;
			for (int i = 0; i < len; ++i)
			{
				// Only texts that reference context values need binding; plain text is left out.
				if (Ranges[i].Value.IndexOf('[') != -1)
				{
					builder.Append(Ranges[i].Value);
				}
			}

			if (DefaultText.IndexOf('[') != -1)
			{
				builder.Append(DefaultText);
			}
			
			return builder;
		}

		protected override string GetDefaultRangeResult()
		{
			return DefaultText;
		}

		protected override void SetRangeResult(Context context, string value)
		{
			mLabel.text = context.Process(value);
		}
		#endregion

		#region Helpers
		private UILabel mLabel;
		#endregion
	}
}
