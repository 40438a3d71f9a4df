/*
 * Serializable description of one keyframed channel: which position, rotation, scale or colour
 * component it drives, whether it uses the constant Value or evaluates Curve, and which
 * interpolator input the curve is sampled at.
 */
using System;
using UnityEngine;

namespace Lib.Engine.Graphics.Keyframer
{
    [Serializable]
    public class GfxKeyframeData
    {
        public enum ComponentType
        {
            PosCurveX,
            PosValueX,
            PosCurveY,
            PosValueY,

            RotValue,
            RotCurve,

            ScaleValue,
            ScaleCurve,

            ColorCurveR,
            ColorValueR,
            ColorCurveG,
            ColorValueG,
            ColorCurveB,
            ColorValueB,
            ColorCurveA,
            ColorValueA,
            /// <summary>
            /// Intensity members write one value into r, g and b together.
            /// </summary>
            ColorCurveIntensity,
            ColorValueIntensity
        }

        /// <summary>
        /// Each member's integer value indexes the keyframer's interpolator array, so the array
        /// must have a slot for every member.
        /// </summary>
        public enum InterpolatorType
        {
            GameTime,
            Zoom,
            CameraMovement,
            CameraMovementAndZoom,
            CameraMovementHold,
            CameraMovementAndZoomHold,
        }

        public ComponentType Component;
        public InterpolatorType Interpolator;
        public float Value;
        /// <summary>
        /// Read only by the *Curve components.
        /// </summary>
        public AnimationCurve Curve;

        /// <summary>
        /// Defaults to a constant X position of 0 sampled against game time.
        /// </summary>
        public GfxKeyframeData()
        {
            Value = 0;
            Component = ComponentType.PosValueX;
            Interpolator = InterpolatorType.GameTime;
        }
    }
}
