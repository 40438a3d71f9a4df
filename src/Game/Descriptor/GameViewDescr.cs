/*
 * A view descriptor adding tile size, view angle and a cells vector.
 */
using Lib.Core.Data;

namespace Game.Descriptor
{
    public class GameViewDescr : ViewDescr
    {
        public float TileSize;
        public float ViewAngle;
        public Vector2 Cells;
    }
}
