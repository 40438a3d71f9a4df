/*
 * Evaluates a keyframe set loaded by name and pushes the results to a receiver on every Update.
 * For each target it resets one shared Result, applies that target's channels in array order, so a
 * later channel overwrites an earlier one on the same component, and hands the result to
 * ApplyKeyframerResult. Curve channels are sampled at an interpolator input; only the game-time
 * slot is written here, and the other slots hold whatever is in the array given to the
 * constructor. Dirty flags tell the receiver which components were set.
 */
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Params;
using Lib.Core.Utils;
using System;
using UnityEngine;

namespace Lib.Engine.Graphics.Keyframer
{
    public class GfxKeyframer : Disposable
    {
        /// <summary>
        /// Update reads Data on each call, so it uses whatever set the wrapper currently holds.
        /// </summary>
        RealtimeParameters<GfxKeyframeSet> mKeyframeSet;
        /// <summary>
        /// One slot per InterpolatorType, indexed by its value. A caller's array is kept by
        /// reference, so the caller can write zoom or camera inputs into it between updates; it
        /// must be at least as long as the enum.
        /// </summary>
        float[] mHudKeyframeInterpolators;

        public GfxKeyframer(string anim, float[] interpolators = null)
        {
            mKeyframeSet = new RealtimeParameters<GfxKeyframeSet>(anim);
            mHudKeyframeInterpolators = interpolators;

            if (mHudKeyframeInterpolators == null)
            {
                // Default: one zeroed slot for each of the six members, so only the game-time slot
                // ever changes.
                mHudKeyframeInterpolators = new float[Enum.GetNames(typeof(GfxKeyframeData.InterpolatorType)).Length];
            }
        }

        /// <summary>
        /// Output for one target; a value whose dirty flag is false still holds its Reset default.
        /// </summary>
        public class Result
        {
            public Vector3 Pos;
            public bool PosDirty;

            public float Rot;
            public bool RotDirty;

            public float Scale;
            public bool ScaleDirty;

            public Color Color;
            bool mColorDirty;

            public Result()
            {

            }

            /// <summary>
            /// Colour bases with alpha 0: white until colour is touched, black once the first
            /// colour channel marks it dirty.
            /// </summary>
            static Color AdditiveBlack = new Color(0, 0, 0, 0);
            static Color AdditiveWhite = new Color(1, 1, 1, 0);

            public bool ColorDirty
            {
                get
                {
                    return mColorDirty;
                }

                // While clean, any write stores the value and resets Color to black; once dirty,
                // writes are ignored. So colour channels build on (0,0,0,0): a target with only
                // ColorValueR 0.5 yields (0.5,0,0,0).
                set
                {
                    if (!mColorDirty)
                    {
                        mColorDirty = value;
                        Color = AdditiveBlack;
                    }
                }
            }

            /// <summary>
            /// Run before each target so the flags and values of the previous target do not carry
            /// over.
            /// </summary>
            public void Reset()
            {
                PosDirty = false;
                RotDirty = false;
                ScaleDirty = false;
                mColorDirty = false;
                Pos = Vector3.zero;
                Rot = 0;
                Scale = 1;
                Color = AdditiveWhite;
            }
        }

        /// <summary>
        /// Static, so one instance is shared by every keyframer; a receiver must copy what it needs
        /// during ApplyKeyframerResult rather than keep the reference.
        /// </summary>
        static Result mResult = new Result();

        public override void Dispose()
        {
            SafeDispose(ref mKeyframeSet);
            base.Dispose();
        }

        public void Update(IKeyframeTarget target)
        {
            var ks = mKeyframeSet.Data;
            // Targets must not be null; an empty array skips everything, including the game-time
            // write.
            int nTargets = ks.Targets.Length;

            if (nTargets > 0)
            {
                // Written once per Update, before any target, so all curves on game time see the
                // same moment.
                mHudKeyframeInterpolators[(int)GfxKeyframeData.InterpolatorType.GameTime] =
                    TimeManager.GetGameTimeSeconds();

                for (int n = 0; n < nTargets; n++)
                {
                    var tgt = ks.Targets[n];

                    mResult.Reset();

                    for (int i = 0, l = tgt.Data.Length; i < l; i++)
                    {
                        var data = tgt.Data[i];
                        // Read for every entry, including Value components, so Interpolator must
                        // be a valid member for every entry.
                        var interpolator = mHudKeyframeInterpolators[(int)data.Interpolator];

                        switch (data.Component)
                        {
                            case GfxKeyframeData.ComponentType.PosValueX:
                                mResult.Pos.x = data.Value;
                                mResult.PosDirty = true;
                                break;

                            case GfxKeyframeData.ComponentType.PosValueY:
                                mResult.Pos.y = data.Value;
                                mResult.PosDirty = true;
                                break;

                            case GfxKeyframeData.ComponentType.PosCurveX:
                                mResult.Pos.x = data.Curve.Evaluate(interpolator);
                                mResult.PosDirty = true;
                                break;

                            case GfxKeyframeData.ComponentType.PosCurveY:
                                mResult.Pos.y = data.Curve.Evaluate(interpolator);
                                mResult.PosDirty = true;
                                break;

                            case GfxKeyframeData.ComponentType.RotValue:
                                mResult.Rot = data.Value;
                                mResult.RotDirty = true;
                                break;

                            case GfxKeyframeData.ComponentType.RotCurve:
                                // Rotation curves are in turns: a curve value of 0.25 gives 90
                                // degrees, while RotValue is used as is.
                                mResult.Rot = data.Curve.Evaluate(interpolator) * 360.0f;
                                mResult.RotDirty = true;
                                break;

                            case GfxKeyframeData.ComponentType.ScaleValue:
                                mResult.Scale = data.Value;
                                mResult.ScaleDirty = true;
                                break;

                            case GfxKeyframeData.ComponentType.ScaleCurve:
                                mResult.Scale = data.Curve.Evaluate(interpolator);
                                mResult.ScaleDirty = true;
                                break;

                            case GfxKeyframeData.ComponentType.ColorValueR:
                                mResult.ColorDirty = true;
                                mResult.Color.r = data.Value;
                                break;

                            case GfxKeyframeData.ComponentType.ColorCurveR:
                                mResult.ColorDirty = true;
                                mResult.Color.r = data.Curve.Evaluate(interpolator);
                                break;

                            case GfxKeyframeData.ComponentType.ColorValueG:
                                mResult.ColorDirty = true;
                                mResult.Color.g = data.Value;
                                break;

                            case GfxKeyframeData.ComponentType.ColorCurveG:
                                mResult.ColorDirty = true;
                                mResult.Color.g = data.Curve.Evaluate(interpolator);
                                break;

                            case GfxKeyframeData.ComponentType.ColorValueB:
                                mResult.ColorDirty = true;
                                mResult.Color.b = data.Value;
                                break;

                            case GfxKeyframeData.ComponentType.ColorCurveB:
                                mResult.ColorDirty = true;
                                mResult.Color.b = data.Curve.Evaluate(interpolator);
                                break;

                            case GfxKeyframeData.ComponentType.ColorValueA:
                                mResult.ColorDirty = true;
                                mResult.Color.a = data.Value;
                                break;

                            case GfxKeyframeData.ComponentType.ColorCurveA:
                                mResult.ColorDirty = true;
                                mResult.Color.a = data.Curve.Evaluate(interpolator);
                                break;

                            // Intensity leaves alpha alone, so it stays 0 unless an alpha channel
                            // on this target writes it.
                            case GfxKeyframeData.ComponentType.ColorValueIntensity:
                                mResult.ColorDirty = true;
                                mResult.Color.r = data.Value;
                                mResult.Color.g = data.Value;
                                mResult.Color.b = data.Value;
                                break;

                            case GfxKeyframeData.ComponentType.ColorCurveIntensity:
                                mResult.ColorDirty = true;
                                float intensity = data.Curve.Evaluate(interpolator);
                                mResult.Color.r = intensity;
                                mResult.Color.g = intensity;
                                mResult.Color.b = intensity;
                                break;

                            default:
                                break;
                        }
                    }

                    // Called for every target, even when no component was marked dirty.
                    target.ApplyKeyframerResult(tgt, mResult);
                }
            }
        }
    }
}
