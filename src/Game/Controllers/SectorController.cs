/*
 * Meta controller for sector maps: it adds the planet, warp gate and star object types to the base
 * registrations and reports itself as a sector map, while size handling comes from the base class.
 */
using Lib.Core.Utils;
using Game.Comms.Sector;
using Game.Controllers.Meta.Sector;

namespace Game.Controllers
{
	public class SectorController : MetaController
	{
		public SectorController(SectorGatewayConnection sectorComms, int mapId) : base(sectorComms, mapId)
		{
		}

        protected override void RegisterTypes()
        {
            base.RegisterTypes();

            this.Register<SectorPlanetController>("Planet");
            this.Register<SectorWarpGateController>("WarpGate");
            this.Register<SectorStarController>("Star");
        }

        public override string ControllerTypeName
        {
            get { return "SectorController"; }
        }

        public override bool IsSectorMap
        {
            get { return true; }
        }
    }
}
