/*
 * Serializable list of keyframe targets, loaded as parameters by GfxKeyframer.
 */
using Lib.Engine.Params;
using System;

namespace Lib.Engine.Graphics.Keyframer
{
    [Serializable]
    public class GfxKeyframeSet : ParamsBase
    {
        public GfxKeyframeTarget[] Targets;
        
        public GfxKeyframeSet() : base()
        {

        }
    }
}
