/*
 * Serializable tuning values for a planet view: a background section with ring scale, scroll,
 * movement range and main-planet roll and rotation settings, a main light, and a nested per-moon
 * record.
 */
using Lib.Core;
using Lib.Core.Data;
using UnityEngine;

namespace Game
{
    public class PlanetViewParams : CommonViewParams
    {
        public BackgroundParams Background;
        public ForegroundParams Foreground;
        
        public PlanetViewParams()
        {
        }

        /// <summary>
        /// [System.Serializable] lets Unity store this nested class inline in the inspector and in
        /// assets.
        /// </summary>
        [System.Serializable]
        public class BackgroundParams
        {
            public float RingScaleMultiplier = 1.2f;
            public float ScrollSpeedX = 1000f;
            public float ScrollSpeedY = 0.1f;
            public float BackgroundMovementRange = 500;

            public float MainPlanetRollSpeed;
            public float MainPlanetRotationSpeed;

            public LightParams MainLight;
            
            [System.Serializable]
            public class MoonParams
            {
                public string Name;
                public float Scale;
                public float OrbitRadius;
                public float Speed;
                public float Offset;
            }
        }
    }
}
