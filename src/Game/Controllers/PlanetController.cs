/*
 * Meta controller for planet maps. It registers the planet object types on top of the base ones.
 * Its size message gives the map separate width and height values and an optional background. It
 * also sets the sector map this planet belongs to as the context menu destination.
 */
using Lib.Core.Utils;
using Game.Comms.Sector;
using Lib.Engine.GameData;
using Game.Entity;
using Game.Utils;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Controllers.Meta.Sector;

namespace Game.Controllers
{
	public class PlanetController : MetaController
	{
        private PlanetBackgroundHelper mPlanetBackground;

		public PlanetController(SectorGatewayConnection sectorComms, int mapId) : base(sectorComms, mapId)
		{
        }

        public override string ControllerTypeName
        {
            get { return "PlanetController"; }
        }

        public override bool IsSectorMap
        {
            get { return false; }
        }

        public PlanetBackgroundHelper PlanetBackground
		{
			get { return mPlanetBackground; }
		}


        protected override void RegisterTypes()
        {
            base.RegisterTypes();

            this.Register<PlanetBaseController>("Base");
            this.Register<PlanetAsteroidController>("Asteroid");
            this.Register<PlanetArtifactController>("Artifact");
            this.Register<PlanetComplexController>("Complex");
        }

        protected override void ResponseOnMetaSize(string[] tokens)
        {
            Clear();

            var mapWidth = float.Parse(tokens[1], System.Globalization.CultureInfo.InvariantCulture);
            var mapHeight = float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture);

            // The rect spans y from -height to 0: width 800 and height 600 give a rect at (0,-600)
            // sized 800 by 600.
            Bounds = new UnityEngine.Rect(0, -mapHeight, mapWidth, mapHeight);
            
            // A fourth token of "none", or no fourth token, creates no background helper.
            if (tokens.Length > 3 && tokens[3] != "none")
            {
                mPlanetBackground = new PlanetBackgroundHelper(tokens[3]);
            }

            // Stores this planet's sector map id as the context menu's destination.
            Context.Root[MetaController.CONTEXT_META_CONTEXT_MENU + ".destId"] = MetaUtils.GetSectorMap(MapId);

            InvokeOnMetaSizeChanged();
        }
}
}
