/*
 * Shows text on the UILabel chosen by matching an integer context value against LookupArray keys.
 * Start builds the bind string from ValueContext plus every lookup entry containing both '[' and
 * ']', so changes to values those texts reference also trigger updates. It then strips the
 * brackets from ValueContext for use with TryGetValue.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Label Text From Int Value")]
	[RequireComponent(typeof(UILabel))]
	public class ContextLabelFromIntValue : ContextBindComponent
	{
		[SerializeField]
		private string ValueContext = "[cur]";

		[SerializeField]
		private EditorIntStringPair[] LookupArray;

		#region Overidden behaviours
		public override string GetBindString()
		{
			return mBindString;
		}

		protected override void Start()
		{
			mLabel = GetComponent<UILabel>();
			
			System.Text.StringBuilder builder = StringUtil.EmptyStringBuilder.Append(ValueContext);
			
			int len = LookupArray.Length;
			for (int i = 0; i < len; i++)
			{
				if (LookupArray[i].Value.IndexOf('[') >= 0 && LookupArray[i].Value.IndexOf(']') >= 0)
				{
					builder.Append(LookupArray[i].Value);
				}
			}
			
			mBindString = builder.ToString();

			// This must come after the bind string is built, which needs the bracketed form.
			ValueContext = RemoveContextStringBrackets(ValueContext);

			base.Start();
		}

		protected override void UpdateValue(Context context)
		{
			int currentValue;
			// If the value is missing or not an int, the label keeps its current text.
			if (!context.TryGetValue(ValueContext, out currentValue))
			{
				return;
			}
			
			int len = LookupArray.Length;
			for (int i=0;i<len;i++)
			{
				// There is no break, so with duplicate keys the last match wins; no match leaves
				// the label unchanged.
				if (LookupArray[i].Key == currentValue)
				{
					mLabel.text = context.Process(LookupArray[i].Value);
				}
			}
		}
		#endregion

		private UILabel mLabel;
		private string mBindString;
	}
}
