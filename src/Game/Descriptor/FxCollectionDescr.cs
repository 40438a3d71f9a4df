/*
 * A descriptor holding only fx placements, which MetaObjectDescr loads as inherited placements.
 */
using UnityEngine;
using Lib.Core.Data;
using Lib.Engine.Descriptor;
using Lib.Core;

namespace Game.Descriptor
{
    public class FxCollectionDescr : Descr
    {
        public FxPlacementDescr[]   FxPlacements;
    }
}
