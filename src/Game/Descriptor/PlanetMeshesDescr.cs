/*
 * Lists planets by name, each holding a list of named entries that pair a mesh with a material;
 * inside this class, MeshDescr means the nested type.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Engine.Descriptor;

namespace Game.Descriptor
{
    public class PlanetMeshesDescr : Descr
    {
        public class MeshDescr : TaldevexObject
        {
            public string Name;
            public string Mesh;
            public string Material;
        }
        
        public class PlanetDescr : TaldevexObject
        {
            public string Name;
            public List<MeshDescr> Meshes;
        }
        
        public List<PlanetDescr> Planets;
    }
}
