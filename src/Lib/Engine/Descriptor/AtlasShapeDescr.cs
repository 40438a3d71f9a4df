/*
 * Holds the settings for drawing a shape such as a line or arc: width, frame count and timing,
 * vertical offset, U-axis scroll and scale, blend mode and tint color. Serialize passes each field
 * through the serializer after the base class fields, so the call sequence sets the stored order.
 */
using System;
using Lib.Core.Data;
using Lib.Core;
using Lib.Engine.Entity;
using Lib.Engine.Graphics.Display;
using UnityEngine;
using Lib.Engine.Graphics;

namespace Lib.Engine.Descriptor
{
    public class ShapeDescr : AtlasBaseDescr
    {
        public enum ShapeType
        {
            None,
            Line,
            Arc,
            ArcIso,
        }

        public ShapeType Type;
        public float Width = 1f;

        public int NumFrames = 1;
        public float FrameSpeed = 1f;            // Seconds per frame
        /// <summary>
        /// This write-only setter turns a rate into FrameSpeed; for example, 4 frames per second
        /// gives 0.25 seconds per frame.
        /// </summary>
        public float FramesPerSecond
        {
            set
            {
                // A zero rate stores zero rather than dividing by zero, which would give infinity.
                if (value != 0f)
                {
                    FrameSpeed = 1f / value;
                }
                else
                {
                    FrameSpeed = 0f;
                }
            }
        }

        public float YOffset;
        public float ScrollSpeedU;
        public float ScaleU;

        public Gfx.AlphaBlend AlphaBlendMode;

        public Color32 Color;
        /// <summary>
        /// Color is a field, so these accessors change one channel of the stored struct in place.
        /// </summary>
        public byte r
        {
            get { return Color.r; }
            set { Color.r = value; }
        }
        public byte g
        {
            get { return Color.g; }
            set { Color.g = value; }
        }
        public byte b
        {
            get { return Color.b; }
            set { Color.b = value; }
        }
        public byte a
        {
            get { return Color.a; }
            set { Color.a = value; }
        }

        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            Type = (ShapeType)serializer.SerializeInt((int)Type);
            Width = serializer.SerializeFloat(Width);
            NumFrames = serializer.SerializeInt(NumFrames);
            FrameSpeed = serializer.SerializeFloat(FrameSpeed);
            YOffset = serializer.SerializeFloat(YOffset);
            ScrollSpeedU = serializer.SerializeFloat(ScrollSpeedU);
            ScaleU = serializer.SerializeFloat(ScaleU);
            AlphaBlendMode = (Gfx.AlphaBlend)serializer.SerializeInt((int)AlphaBlendMode);
            // The color is stored as four separate bytes, in r, g, b, a order.
            Color.r = serializer.SerializeByte(Color.r);
            Color.g = serializer.SerializeByte(Color.g);
            Color.b = serializer.SerializeByte(Color.b);
            Color.a = serializer.SerializeByte(Color.a);
        }
    };
}
