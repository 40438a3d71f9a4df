/*
 * Returns a copy of a texture whose first three mip levels are blended a third of the way toward
 * red, green and blue, leaving the source texture as it was.
 */
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Graphics
{
    public class GfxUtils
    {
        public GfxUtils()
        {
        }

        public static Texture2D TintMipmaps(Texture2D tex)
        {
            Texture2D clone = (Texture2D)Texture2D.Instantiate(tex);
            Color32[] colors = new Color32[] { Color.red, Color.green, Color.blue};
            // Only as many levels as there are colours get tinted; a texture with a single mip
            // level gets only the red blend.
            int numMipmapsToTint = Mathf.Min(colors.Length, clone.mipmapCount);

            for (int l = 0; l < numMipmapsToTint; l++)
            {
                Color32[] pixels = clone.GetPixels32(l);

                for (int p = 0; p < pixels.Length; p++)
                {
                    pixels[p] = Color32.Lerp(pixels[p], colors[l], 0.33f);
                }

                clone.SetPixels32(pixels, l);
            }

            // Apply(false) uploads the edited levels without recomputing mips, which would
            // overwrite the tinted levels from level 0.
            clone.Apply(false);
            return clone;
        }
    }
}
