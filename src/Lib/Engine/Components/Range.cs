/*
 * Serializable value paired with a float Min/Max range, with concrete subclasses for colour,
 * string, int and float values so each can be serialized.
 */
using System;
using Lib.Core;

namespace Lib.Engine.Components
{
    [Serializable]
    public class Range<T> : TaldevexObject
    {
        public float Min;
        public float Max;
        public T Value;
    }

    [Serializable]
    public class RangeColor : Range<UnityEngine.Color> {}
    [Serializable]
    public class RangeString : Range<string> {}
    [Serializable]
    public class RangeInt : Range<int> {}
    [Serializable]
    public class RangeFloat : Range<float> {}
}
