/*
 * Sets the UISprite's name to ContextValue processed through the context. The unprocessed
 * ContextValue serves as the bind string, so any reference it contains triggers an update.
 */
using UnityEngine;

using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Sprite")]
	[RequireComponent(typeof(UISprite))]
	public class ContextSpriteComponent : ContextBindComponent
	{
		#region Properties
		[SerializeField]
		private string ContextValue;
		#endregion

		#region Overidden behaviours
		public override string GetBindString()
		{
			return mBindString;
		}

		protected override void Start()
		{
			mSprite = GetComponent<UISprite>();
			// Set before base.Start so the bind string is available when binding begins.
			mBindString = ContextValue;
			base.Start();
		}
		
		protected override void UpdateValue(Context context)
		{
			mSprite.spriteName = context.Process(ContextValue);
		}
		#endregion

		#region Helpers
		UISprite mSprite;
		string mBindString;
		#endregion
	}
}
