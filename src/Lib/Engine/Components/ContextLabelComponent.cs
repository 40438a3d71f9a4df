/*
 * Writes context-processed text to the UILabel on the same object, optionally sanitised with
 * profanity filtering. SourceText doubles as the bind string, and SetText forces a full rebind so
 * the new text is processed.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Label Component")]
	[RequireComponent(typeof(UILabel))]
	public class ContextLabelComponent : ContextBindComponent
	{
		[HideInInspector]
		[SerializeField]
		private string SourceText = string.Empty;

		[SerializeField]
		private bool SanitiseValue;

		public void SetText(string value)
		{
			SourceText = value;
			ForceFullRebind();
		}
		
		public string GetText()
		{
			return SourceText;
		}
		
		#region Overidden behaviours
		public override string GetBindString()
		{
			return SourceText;
		}

		protected override void UpdateValue(Context context)
		{
			// The label is looked up on the first update and cached after that.
			if (mLabel == null)
				mLabel = GetComponent<UILabel>();

			string processedText = context.Process(SourceText);
			if (SanitiseValue)
			{
				processedText = StringUtil.SanitiseUserStringForDisplay(processedText, filterProfanity: true);
			}

			mLabel.text = processedText;
		}
		#endregion

		private UILabel mLabel;
	}
}
