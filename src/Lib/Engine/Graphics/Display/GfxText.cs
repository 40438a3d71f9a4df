using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Rect = UnityEngine.Rect;
using Vector2 = UnityEngine.Vector2;

using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Params;

namespace Lib.Engine.Graphics.Display
{
	public class GfxText : GfxDisplay, IBindable
	{
		/// <summary>
		/// options for GfxText
		/// </summary>
		[Flags]
		public enum TextOptions
		{
			None = 0,

			/// <summary>
			/// Bit 0 is left unused, so None (0) stays distinct from every alignment flag.
			/// </summary>
			AlignLeft = 1 << 1,
			AlignRight = 1 << 2,
			AlignCenter = 1 << 3,
			AlignJustify = 1 << 4,
			AlignMask = AlignLeft | AlignRight | AlignCenter | AlignJustify,
			SingleLine = 1 << 5
		};

		/// <summary>
		/// text descriptor
		/// </summary>
		private Descriptor.TextVisualDescr mDescr;

		/// <summary>
		/// font instance.
		/// static across gfx text instances with the same font
		/// </summary>
		protected GfxFontInstance mFontInstance = null;

		/// <summary>
		/// used to check if the text has changed.
		/// holds the text with binds replaced, before html code replacement
		/// </summary>
		protected string mCachedPreProcessedText;

		/// <summary>
		/// the raw text as set by the client.
		/// mText doesn't have any binds replaced
		/// </summary>
		protected string mText;

		/// <summary>
		/// the text to be displayed
		/// mProcessedText has binds replaced
		/// </summary>
		protected string mProcessedText;

		/// <summary>
		/// flag that indicates the text has changed
		/// </summary>
		protected bool mTextDirty = true;

		/// <summary>
		/// width of text at current font properties
		/// </summary>
		protected float mCachedTextWidth;
		public float Width { get { return mCachedTextWidth; } }

		/// <summary>
		/// text scale
		/// </summary>
		protected float mScale = 1f;
		public override void SetScale(float scale)
		{
			// mScale stores the requested scale times the font scale, so the Scale getter returns
			// the combined value. Assigning Scale = Scale scales twice: with font scale 0.5,
			// SetScale(2) gives 1, and then Scale = Scale gives 0.5.
			var newScale = scale * mFontScale;
			// Only a real change marks the text dirty, so repeated calls with the same scale do
			// not cause the width to be measured again.
			if( Mathf.Abs(mScale - newScale) > float.Epsilon )
			{
				mScale = newScale;
				MarkTextAsDirty();
			}
		}
		public float Scale
		{
			get { return mScale;  }
			set { SetScale(value); }
		}

		/// <summary>
		/// text scale that will be set from the texture atlas.  controlled by the font
		/// not set by client
		/// </summary>
		protected float mFontScale = 1f;

		/// <summary>
		/// line spacing
		/// </summary>
		public float LineSpacing = 17;

		/// <summary>
		/// text is visible on screen
		/// </summary>
		public bool InViewFrustum = true;

		/// <summary>
		/// text indent inside the bounding area
		/// </summary>
		protected Rect mTextIndent;

		/// <summary>
		/// texting bounding area
		/// </summary>
		protected Vector2 mSize;

		/// <summary>
		/// text context (owner)
		/// </summary>
		protected Context mContext;

		/// <summary>
		/// text binds
		/// </summary>
		protected IBind[] mBinds;


		/// <summary>
		/// rendering flags
		/// </summary>
		public TextOptions Flags;


		public GfxText(TextVisualDescr descr, float fontScale)
		{
			mDescr = descr;
			mFontInstance = null;
			Flags = TextOptions.AlignLeft;
			mFontScale = fontScale;
		}


		/// <summary>
		/// dispose
		/// </summary>
		public override void Dispose()
		{
			if (mFontInstance != null)
			{
				// Unregister from the shared font instance before dropping it, so that instance no
				// longer keeps or refreshes this text.
				mFontInstance.RemoveText(this);
				mFontInstance = null;
			}
			DisposeBinds();

			base.Dispose();
		}


		/// <summary>
		/// set the size of the texting bounding box
		/// </summary>
		public override void SetSize(float width, float height)
		{
			mSize.x = width;
			mSize.y = height;

			base.SetSize(width, height);
		}

		/// <summary>
		/// specify an indent in text area
		/// </summary>
		public override void SetIndent(float x, float y, float w, float h)
		{
			base.SetIndent(x, y, w, h);

			mTextIndent = new Rect(x, y, w, h);
		}

		/// <summary>
		/// alignment flags as TextOptions Flags
		/// </summary>
		public TextOptions Alignment
		{
			get
			{
				return Flags & TextOptions.AlignMask;
			}

			set
			{
				// Only the alignment bits are cleared. Any non-alignment bit in value, such as
				// SingleLine, is still ORed into Flags.
				Flags &= ~TextOptions.AlignMask;
				Flags |= value;
			}
		}

		/// <summary>
		/// update position
		/// </summary>
		protected override void UpdateVisualPos()
		{
			// set new rectangle on resize
			mArea.x = PosX - mHotSpot.x + mTextIndent.x;
			mArea.y = PosY - mHotSpot.y + mTextIndent.y;
			// xMax and yMax are x + w and y + h, so the indent is taken off both sides. For
			// example, width 100 with indent x = 5, w = 5 gives 90.
			mArea.width = mSize.x - mTextIndent.xMax;
			mArea.height = mSize.y - mTextIndent.yMax;
		}

		/// <summary>
		/// sets the text for the text box
		/// </summary>
		public override void SetText(string key)
		{
			mText = key;
			UpdateBind();
		}

		/// <summary>
		/// gets the processed text (binds replaced)
		/// </summary>
		public string Text { get { return mProcessedText; } }

		/// <summary>
		/// initialize text
		/// </summary>
		public void Init(GfxFont font, string viewportName)
		{
			// get viewport
			var gfx = Singleton<Gfx>.Inst;
			var viewport = gfx.GetViewport(viewportName);
			if (viewport != null)
			{
				DebugUtils.Assert(font != null, "Creating GfxText with null font");

				// setup font instance
				mFontInstance = viewport.GetFontInstance(font, Gfx.AlphaBlend.Lerp);
				mFontInstance.AddText(this);
			}

			// The font instance is registered only when the viewport exists. The bounding size is
			// copied from the current area either way.
			mSize = new Vector2(mArea.width, mArea.height);
		}

		public override void CreateKeyframerMapping(ref Dictionary<string, GfxDisplay> mapping)
		{
			if (mDescr != null)
			{
				CreateKeyframerMappingThis(mDescr.KeyframerName, ref mapping);
			}
		}

		#region Binds

		/// <summary>
		/// dispose the binds.  removes the context pointer
		/// </summary>
		private void DisposeBinds()
		{
			// Removes any binds from a previous context before new ones are set up, so old context
			// values can't update this text.
			Context.RemoveContextBinds(ref mBinds, this);
		}

		/// <summary>
		/// set a context to the text.  text will get updated from binds
		/// </summary>
		public override void SetContext(Context c)
		{
			DisposeBinds();

			mContext = c;

			// SetText must have run first. Binds are created only when the raw text contains '['.
			// Without one, the text is not reprocessed through the new context.
			if (mText.Contains('['))
			{
				Context.SetContextBinds(ref mBinds, this, mContext, mText);
				UpdateBind();
			}
		}

		#endregion

		/// <summary>
		/// refresh (called by viewport before rendering)
		/// </summary>
		public void Refresh(GfxFontParams fontParams)
		{
			if (mTextDirty)
			{
				// Width is the sum of glyph widths times scale, and characters without glyph info
				// count as a space. For example, three glyphs of 10 at scale 0.5 give 15.
				char[] charArray = Text.ToCharArray();
				int strLen = charArray.Length;

				float fontSpaceWidth = fontParams.SpaceWidth;
				float scale = Scale;
				float width = 0f;

				Font font = fontParams.Font;
				// Glyphs must be requested into the font texture before GetCharacterInfo can
				// report them for a dynamic font.
				font.RequestCharactersInTexture(Text);


				for (int i = 0; i < strLen; i++)
				{
					CharacterInfo info;
					if (font.GetCharacterInfo(charArray[i], out info))
					{
						width += info.width * scale;
					} 
					else
					{
						width += fontSpaceWidth * scale;
					}
				}
				mCachedTextWidth = width;

				mTextDirty = false;
			}
		}

		/// <summary>
		/// mark text as dirty
		/// </summary>
		public void MarkTextAsDirty()
		{
			mTextDirty = true;
		}

		/// <summary>
		/// update text binds
		/// </summary>
		public void UpdateBind()
		{
			string newText;
			if (mContext != null)
				newText = mContext.Process(mText);
			else
				newText = mText;
			
			// Only update text if needed
			if (mCachedPreProcessedText != newText)
			{
				mCachedPreProcessedText = newText;
				mProcessedText = newText;

				foreach (var item in NGUIText.htmlCodeReplacements)
				{
					mProcessedText = mProcessedText.Replace(item.html, item.replacementStr);
				}

				MarkTextAsDirty();
			}
		}
	}
}
