/*
 * Tracks a sector warp gate's destination map from the "g" message. Init seeds the context with an
 * empty map id and the sector index. The gate handler parses position and destination, and sets
 * the destination to -1 when the root view does not allow it. It then publishes the accepted id
 * into the context and marks the object's constant data loaded. A gate without a destination
 * reports the "locked" context menu state.
 */
using Game.Entity;
using Game.Utils;
using Lib.Core.Utils;
using System;
using UnityEngine;

namespace Game.Controllers.Meta.Sector
{
    public class SectorWarpGateController : MetaObjectController
    {
        public event Action<int> OnDestIdChanged;

        public const string CONTEXT_MAP_ID_STR = "mapId";

        /// <summary>
        /// -1 means the gate has no usable destination.
        /// </summary>
        private int mDestId = -1;

        public SectorWarpGateController()
        {
        }

        public int DestId
        {
            get { return mDestId; }
            protected set {
                // Assigning the same value again raises no event.
                if (mDestId == value)
                    return;
                mDestId = value;

                if (OnDestIdChanged != null) {
                    OnDestIdChanged(mDestId);
                }
            }
        }

        public override void Init(MetaController controller, string contextStr)
        {
            base.Init(controller, contextStr);

            CurrentContext[CONTEXT_MAP_ID_STR] = string.Empty;
            CurrentContext["sectorindex"] = MetaUtils.GetSectorIndex(controller.MapId);
        }

        public override bool Dispatch(string[] tokens)
        {
            switch(tokens[0])
            {
                case "g":
                    // Coordinates are parsed with the invariant culture, so a decimal point is
                    // read the same way on every locale.
                    ResponseOnInstanceGate(float.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(tokens[3], System.Globalization.CultureInfo.InvariantCulture), tokens[4]);
                    return true;

                default:
                    return base.Dispatch(tokens);
            }
        }

        private void ResponseOnInstanceGate(float x, float y, string destIdStr)
        {
            mDestId = int.Parse(destIdStr);

            if (!Singleton<RootView>.Inst.IsAllowedWarpLocation(mDestId))
            {
                mDestId = -1;
            }

            // Example: destination "17" that is allowed gives mapId "17"; if it is not allowed,
            // mDestId becomes -1 and mapId stays empty.
            CurrentContext[CONTEXT_MAP_ID_STR] = (mDestId > 0) ? destIdStr : string.Empty;
            Pos = new Vector2(x, y);
            ConstVarsLoaded = true;
        }

        public override string GetCurrentContextMenuState()
        {
            if (mDestId == -1)
            {
                return "locked";
            }

            return "normal";
        }
    }
}
