/*
 * Describes a text display and builds it. CreateDisplay asks Gfx for a text object with this font
 * face, size and viewport, then applies the flags, line spacing, left indent and color gathered
 * here. LineStyle and Align are write-only setters that turn strings into option flags, and
 * FontColor parses a string into Color.
 */
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Math;
using UnityEngine;

using Lib.Engine.GameData;
using Font = UnityEngine.Font;

namespace Lib.Engine.Descriptor
{
    public class TextVisualDescr : DisplayDescr
    {
        private GfxText.TextOptions mFlags;
        private int mColor;

        public override GfxDisplay CreateDisplay(string viewport = null, bool mirrored = false)
        {
            // The descriptor's own Viewport wins over the argument, and "topoverlay" is used when
            // both are null.
            GfxText txtDisplay =
                Gfx.Inst.CreateText(this, FontFace, FontSize, Viewport != null ? Viewport : viewport != null ? viewport : "topoverlay");
            txtDisplay.Flags = mFlags;
            // A spacing of zero or less falls back to the font size; for example, size 18 with
            // spacing 0 gives 18.
            txtDisplay.LineSpacing = LineSpacing > 0 ? LineSpacing : FontSize;
            txtDisplay.SetIndent(LeftMargin, 0f, 0f, 0f);
            txtDisplay.Color = Color;
            return txtDisplay;
        }

        public string Type;
        public float FontSize;
        public string FontFace;
        public float LineSpacing;
        public float LeftMargin;

        public string Viewport;

        public Color32 Color;
        public string FontColor
        {
            set { Color = Color32Utils.ToColor32(value); }
        }

        public string LineStyle
        {
            set
            {
                // Clearing SingleLine first means any value other than "single" turns it off
                // again.
                mFlags &= ~GfxText.TextOptions.SingleLine;
                if (value == "single")
                {
                    mFlags |= GfxText.TextOptions.SingleLine;
                }
            }
        }

        public string Align
        {
            set
            {
                string align = value.ToLower();
                if (align == "left")
                {
                    mFlags |= GfxText.TextOptions.AlignLeft;
                }
                else
                if (align == "right")
                {
                    mFlags |= GfxText.TextOptions.AlignRight;
                }
                else
                if (align == "center" || align == "centre")
                {
                    mFlags |= GfxText.TextOptions.AlignCenter;
                }
            }
        }
    }
}
