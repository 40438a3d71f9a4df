/*
 * Holds a shadow tint colour and a highlight tint colour, both grey at start. The setters clamp
 * red, green and blue to at most 0.99 and pass alpha through unchanged.
 */
using UnityEngine;

namespace Lib.Engine.Graphics
{
    /// <summary>
    /// 	Describe current world and shadow intensities and lighting colors.
    ///     Used mainly in 3d parts of the game.
    /// </summary>
    public class GfxLighting
    {
        private Color mTintColorShadow = Color.grey;
        private Color mTintColorHighlight = Color.grey;

        public Color TintColorShadow
        {
            get { return mTintColorShadow; }
            set
            {
                SetClampedColor(ref mTintColorShadow, value);
            }
        }

        public Color TintColorHighlight
        {
            get { return mTintColorHighlight; }
            set
            {
                SetClampedColor(ref mTintColorHighlight, value);
            }
        }

        /// <summary>
        /// For example, (1.2, 0.5, 1, 1) becomes (0.99, 0.5, 0.99, 1); there is no lower clamp, so
        /// negative channels stay negative.
        /// </summary>
        private void SetClampedColor(ref Color target, Color value)
        {
            target.r = Mathf.Min(value.r, 0.99f);
            target.g = Mathf.Min(value.g, 0.99f);
            target.b = Mathf.Min(value.b, 0.99f);
            target.a = value.a;
        }
    }
}
