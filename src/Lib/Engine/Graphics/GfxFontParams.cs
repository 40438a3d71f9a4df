/*
 * Font data shared by every text, read live on each access from NGUIText.dynamicFont: the font,
 * its texture, and the width of a space, which is requested into the texture first.
 */
using UnityEngine;
using Lib.Core.Logging;

using Lib.Core.Process;

namespace Lib.Engine.Graphics
{
// Texture data, also shared between texts
public class GfxFontParams
{
	public string Url			{ get { return "dynamic font"; } }
	public Font Font			{ get { return NGUIText.dynamicFont; } }
	public float SpaceWidth 	{ get { Font font = NGUIText.dynamicFont; font.RequestCharactersInTexture(" "); CharacterInfo charinfo; font.GetCharacterInfo(' ', out charinfo); return charinfo.width; }}
	public Texture2D Texture	{ get { return NGUIText.dynamicFont.material.mainTexture as Texture2D; }}

	public GfxFontParams()
	{
	}
}
}
