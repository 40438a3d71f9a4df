/*
 * Drives a UISprite from two bound strings, an atlas path and a sprite name, that are resolved
 * through a Context on each update. When the resolved atlas path changes, the sprite is hidden and
 * the atlas prefab is loaded asynchronously through DataManager. The sprite is shown again once
 * the load yields a UIAtlas. The bind string is the two fields joined, rebuilt in Start and in
 * SetAtlasAndSprite.
 */
using System;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Lib.Engine.Components
{
	/// <summary>
	/// A UISprite script that takes in a bind string for both the Atlas and the Sprite name
	/// </summary>
	[UnityEngine.RequireComponent( typeof (UISprite) )]
	[UnityEngine.AddComponentMenu("Context/Context Atlas and Sprite")]
	public class ContextAtlasAndSprite : ContextBindComponent
	{
		[UnityEngine.SerializeField]
		string AtlasPath;
		
		[UnityEngine.SerializeField]
		string SpriteName;

		string mBindString;

		UISprite mSprite;
		/// <summary>
		/// Fetched once and cached; RequireComponent makes Unity add a UISprite alongside this
		/// component.
		/// </summary>
		protected UISprite TargetSprite
		{
			get
			{
				if (mSprite == null)
				{
					mSprite = GetComponent<UISprite>();
					DebugUtils.Assert(mSprite != null);
				}
				return mSprite;
			}
		}

		UIAtlas mLastAtlas;
		string mLastAtlasPath;
		
		public override string GetBindString()
		{
			return mBindString;
		}
		
		public void SetAtlasAndSprite(string atlas, string sprite)
		{
			AtlasPath = atlas;
			SpriteName = sprite;
			// Joins the two fields with no separator, so "ui/Icons" and "coin" give
			// "ui/Iconscoin".
			mBindString = StringUtil.EmptyStringBuilder.Append(AtlasPath).Append(SpriteName).ToString();
			ForceFullRebind();
		}

		protected override void Start ()
		{
			mBindString = StringUtil.EmptyStringBuilder.Append(AtlasPath).Append(SpriteName).ToString();
			base.Start ();
		}

		protected override void UpdateValue(Context context)
		{
			// An empty result, one equal to the raw path, or one still holding '[' means the
			// binding did not resolve, so the sprite is left untouched.
			string atlasPath = context.Process(AtlasPath);
			
			// shouldn't be empty, or equal to the raw bind string
			if(string.IsNullOrEmpty(atlasPath) || atlasPath == AtlasPath || string.IsNullOrEmpty(SpriteName) || atlasPath.IndexOf('[') != -1) {
				return;
			}

			// A new path hides the sprite and starts a load. Until OnAtlasLoaded sets mLastAtlas,
			// later updates with the same path do nothing.
			if(mLastAtlasPath != atlasPath)
			{
				mLastAtlas = null;
				mLastAtlasPath = atlasPath;
				TargetSprite.enabled = false;
				Singleton<DataManager>.Inst.Load<Context, string>(atlasPath, OnAtlasLoaded, context, atlasPath);
			} 
			else if(mLastAtlas != null)
			{
				string spriteName = context.Process(SpriteName);
				TargetSprite.spriteName = spriteName;
				TargetSprite.enabled = true;
			}
		}

		protected void OnAtlasLoaded(object atlasObj, Context context, string atlasPath)
		{
			// The load may complete after the component has been destroyed.
			if(IsDestroyed()) { return; }
			
			DebugUtils.Assert(atlasObj is UnityEngine.GameObject);
			mLastAtlas = ((UnityEngine.GameObject)atlasObj).GetComponent<UIAtlas>();
			
			if(mLastAtlas != null)
			{
				string spriteName = context.Process(SpriteName);
				TargetSprite.atlas = mLastAtlas;
				TargetSprite.spriteName = spriteName;
				TargetSprite.enabled = true;
			}
		}
	}
}
