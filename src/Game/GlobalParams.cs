/*
 * Global configuration data: a planet database and shield settings held as nested serializable
 * classes. Only PlanetDatabaseParams.FindPlanet has logic; every other class just holds values,
 * several with defaults that apply when the data leaves a field out.
 */
using Game.Comms;
using Lib.Core.Math;
using System.Collections.Generic;

namespace Game
{
    public class GlobalParams : Lib.Engine.Params.ParamsBase
    {
        public PlanetDatabaseParams PlanetDatabase;
        public ShieldsParams Shields;

        // *** Structures *** //
        [System.Serializable]
        public class PlanetParams
        {
            public string   Name;
            public string   MeshBase;
            public string   MeshPlanet;
            public string   MeshSmall;
            public float    SizeSmall                   = 200.0f;
            public float    SizeSmallPlanetView         = 30.0f;
            /// <summary>
            /// Default rotation rate of a planet sector; the existing note gives the unit.
            /// </summary>
            public float    SectorRotationSpeed         = 6.0f; // degrees per second
            public string   PlanetViewLensFlare;
        }

        [System.Serializable]
        public class PlanetDatabaseParams
        {
            public PlanetParams[] Planets;

            /// <summary>
            /// Linear search by exact, case-sensitive name. It returns the first match, so a later
            /// entry with a duplicate name is never returned. It returns null when nothing matches
            /// and needs Planets to be non-null.
            /// </summary>
            public PlanetParams FindPlanet(string name)
            {
                for (int i = 0; i < Planets.Length; ++i)
                {
                    if (Planets[i].Name == name)
                    {
                        return Planets[i];
                    }
                }
                return null;
            }
        }

        [System.Serializable]
        public class ShieldTypeParams
        {
            public string   Name;
            public string   MeshName;
            /// <summary>
            /// Defaults to white, so a shield type with no colour in its data keeps its texture's
            /// own colours.
            /// </summary>
            public UnityEngine.Color32 Color = Lib.Core.Math.Color32Utils.White;

            public float    OffsetY;
            public float    UVOffsetU;
            public float    UVScaleU                    = 1.0f;
        }

        [System.Serializable]
        public class ShieldMeshParams
        {
            public string   Name;
            public string   Mesh;
            public string   MeshHigh;
        }

        [System.Serializable]
        public class ShieldsParams
        {
            /// <summary>
            /// The named mesh sets, each with a normal and a high variant, that shield types refer
            /// to.
            /// </summary>
            public ShieldMeshParams[]       Meshes;
            public List<ShieldTypeParams>   ShieldTypes;

            public float    ScrollSpeed                 = 0.1f; // 1/10 texture width per second

        }
    }
}
