/*
 * Serializable view settings for the game: the common view parameters plus groups for the combat
 * camera, combat HUD, background, foreground and game lighting.
 */
using Lib.Core.Math;
using Lib.Engine.Params;
using System;
using UnityEngine;

namespace Game
{
    public class GameViewParams : CommonViewParams
    {
        public CameraParams CombatCamera = default(CameraParams);
        public HudParams HUDCombat = default(HudParams);
        public BackgroundParams Background = default(BackgroundParams);
        public ForegroundParams Foreground = default(ForegroundParams);
        public LightParams GameLight = default(LightParams);

        /// <summary>
        /// Background settings with its own main light, ring and planet rotation rates, and
        /// separate scroll speeds for base and combat views.
        /// </summary>
        [Serializable]
        public class BackgroundParams
        {
            public LightParams MainLight = default(LightParams);

            public float RingScaleMultiplier = 1.2f;
            public float RotationSpeed = 1.0f;
            public float ScrollSpeed = 0.1f;       // Scroll speed when in base
            public float ScrollSpeedCombat = 1.0f; // Scroll speed when in combat
            public float PlanetRotationSpeed = 0.005f;
        }
    }
}
