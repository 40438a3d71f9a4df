/*
 * Range variant that sets the UISprite's name from the matched range, or DefaultSprite. Unlike the
 * label variant, the chosen name is not processed through the context, and only the base's
 * current, min and max values are bound.
 */
using UnityEngine;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Sprite From Range")]
	[RequireComponent(typeof(UISprite))]
	public class ContextSpriteFromRangeComponent : ContextRangeComponent<string, RangeString>
	{
		#region Properties
		[SerializeField]
		private string DefaultSprite = string.Empty;
		#endregion

		#region Overidden behaviours
		protected override void Start()
		{
			// The sprite is cached before base.Start.
			mSprite = GetComponent<UISprite>();
			base.Start();
		}

		protected override string GetDefaultRangeResult()
		{
			return DefaultSprite;
		}
		
		protected override void SetRangeResult(Context context, string value)
		{
			mSprite.spriteName = value;
		}
		#endregion

		#region Helpers
		UISprite mSprite;
		#endregion
	}

}
