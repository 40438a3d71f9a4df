/*
 * A meta object descriptor that adds a url for the planet's owner.
 */
using Lib.Core.Data;
using Lib.Engine.Descriptor;

namespace Game.Descriptor.Meta
{
    public class SectorPlanetDescr : MetaObjectDescr
    {
        public string PlanetOwnerUrl;
    }
}
