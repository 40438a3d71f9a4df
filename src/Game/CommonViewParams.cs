/*
 * Holds serializable view tuning values: camera zoom and field-of-view limits, lens flare scales,
 * HUD entries with depth-line and movement settings, and clear colors. These are grouped into
 * nested classes that carry their own defaults. Only GameCamera, HUD and ClearColors are held by
 * the outer class; the light and foreground groups are declared as types alongside them.
 */
using Lib.Engine.Params;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game {
    public class CommonViewParams : ParamsBase {
        [Serializable]
        public class CameraParams {
            public float ZoomMax = 1000f;
            public float ZoomMinMultiplier = 1f;
            /// <summary>
            /// Background and foreground each get their own min/max field-of-view pair, so the two
            /// layers can be tuned apart; both default to a 40 to 70 range.
            /// </summary>
            public float BackgroundFieldOfViewMin = 40f;
            public float BackgroundFieldOfViewMax = 70f;
            public float ForegroundFieldOfViewMin = 40f;
            public float ForegroundFieldOfViewMax = 70f;

            public float LensFlareScaleNear = 1f;
            public float LensFlareScaleFar = 2f;
        }

        [Serializable]
        public class LightParams {
            public Vector2 EulerAngles = new Vector2();
            /// <summary>
            /// Color arrays here and in the other groups start with six entries, each a default
            /// Color until filled in by whatever populates the asset.
            /// </summary>
            public Color[] Colors = new Color[6];
        }

        [Serializable]
        public class ForegroundParams {
            public Color[] TintShadow = new Color[6];
            public Color[] TintHighlight = new Color[6];
        }

        [Serializable]
        public class ClearColorParams {
            public Color[] Colors = new Color[6];
        }

        [Serializable]
        public class SingleHudParams {
            public string Name;
            public string Mesh;
            public string AnimationActive;
            public float Scale;
            public string ViewportName;
        }

        [Serializable]
        public class DepthLinesParams {
            public float FadeStart = 0.3f;
            public float FadeEnd = 1.3f;
            public float MinLength = 0.1f;
            public float LengthRange = 0.6f;
            public Color LineColor;
        }

        [Serializable]
        public class HudBehaviourParams {
            public float EndMovementDelay = 0.3f;
            public float MovementTreshhold = 0.01f;
            public float MovementAnimSpeed = 2.5f;
        }

        [Serializable]
        public class HudParams {
            public List<SingleHudParams> Huds;
            public DepthLinesParams DepthLines;
            public HudBehaviourParams Behaviour;
        }

        public CameraParams GameCamera;
        public HudParams HUD;
        public ClearColorParams ClearColors;
    }
}
