/*
 * Text settings for a slider bar, with its minimum and maximum values.
 */
using UnityEngine;

namespace Lib.Engine.Descriptor.UI
{
    public class SliderBarDescr : TextDescr
    {
        public float MinValue;
        public float MaxValue;
    }
}
