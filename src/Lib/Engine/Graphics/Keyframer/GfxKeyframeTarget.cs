/*
 * Serializable channel list for one target, passed back with each result to the receiver's apply
 * method.
 */
using System;

namespace Lib.Engine.Graphics.Keyframer
{
    [Serializable]
    public class GfxKeyframeTarget
    {
        public string TargetName;
        public int BoneIndex;
        public bool EdgeDock;
        public GfxKeyframeData[] Data;
        public GfxKeyframeTarget()
        {

        }
    }
}
