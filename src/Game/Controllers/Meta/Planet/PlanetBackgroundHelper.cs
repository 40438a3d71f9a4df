/*
 * Parses a semicolon-separated visual string in this order: planet type, planet hex colour, star
 * distance, star type, star hex colour. Fewer than five fields makes the constructor throw.
 */
using System;

using Lib.Core;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Controllers.Meta.Planet
{
    public class PlanetBackgroundHelper : TaldevexObject
    {
        public string PlanetType;
        public Vector3 PlanetColor;

        public string StarType;
        public Vector3 StarColor;
        public float StarDistance;

        public PlanetBackgroundHelper(string metaVisual)
        {
            string[] metaValues = metaVisual.Split(new char[] { ';' });

            PlanetType = metaValues[0];
            PlanetColor = ColorUtils.HexToVec3(metaValues[1]);
            // Invariant culture, so the distance uses '.' as its decimal separator.
            StarDistance = float.Parse(metaValues[2], System.Globalization.CultureInfo.InvariantCulture);
            StarType = metaValues[3];
            StarColor = ColorUtils.HexToVec3(metaValues[4]);
        }
    }
}
