/*
 * Handles a sector star's "p" message. It moves the object, stores its hex colour as a vector and
 * marks the star positioned. That last step raises OnStarPositioned once, with position and
 * colour, and refreshes the mesh parameters. The mesh parameters are also refreshed on every
 * update tick.
 */
using Game.Utils;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.Controllers.Meta.Sector
{
    public class SectorStarController : MetaObjectController
    {
        public event System.Action<Vector2, Vector3> OnStarPositioned;

        private bool mStarPositioned;

		public SectorStarController()
        {
        }

        private Vector3 mColour = Vector3.zero;

        public Vector3 Color
        {
            get { return mColour; }
            protected set { mColour = value; }
        }

        public bool StarPositioned
        {
            get { return mStarPositioned; }
            protected set
            {
                // Only the first assignment acts; later assignments return early, so subscribers
                // hear about positioning once.
                DebugUtils.Assert(value, "StarPositioned should only be set once with 'true'");
                if (mStarPositioned)
                    return;

                mStarPositioned = true;

                if (OnStarPositioned != null)
                {
                    OnStarPositioned(Pos, Color);
                }

                UpdateMeshParameters();
            }
        }

        public override bool Dispatch(string[] tokens)
        {
            // For "p", tokens[2] and tokens[3] are integer coordinates and tokens[4] is the hex
            // colour; other tags fall through to the base dispatcher.
            switch (tokens[0])
            {
                case "p":
                    ResponseOnInstanceStarMoved(int.Parse(tokens[2]), int.Parse(tokens[3]), tokens[4]);
                    return true;
                default:
                    return base.Dispatch(tokens);
            }
        }

        private void ResponseOnInstanceStarMoved(int x, int y, string colour)
        {
            ResponseOnInstanceMoved(x, y);
            // Colour is set before StarPositioned so that the event raised there carries the new
            // colour rather than the zero default.
            Color = ColorUtils.HexToVec3(colour);
            StarPositioned= true;
        }

        protected override void UpdateMeshParameters()
        {
            UpdatePlanetMeshParameters();
        }

        public override bool OnUpdate(float dt)
        {
            UpdatePlanetMeshParameters();

            return true;
        }


    }
}
