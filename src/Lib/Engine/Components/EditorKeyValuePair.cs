/*
 * Generic key/value pair with closed [Serializable] subclasses for int–string and string–colour
 * pairs, giving concrete types for inspector serialization.
 */
using System;
using Lib.Core;

namespace Lib.Engine.Components
{
    public class EditorKeyValuePair<K, V> : TaldevexObject
    {
        public K Key;
        public V Value;
    }


    [Serializable]
    public class EditorIntStringPair : EditorKeyValuePair<int, string>
    {
    }

    [Serializable]
    public class EditorStringColorPair : EditorKeyValuePair<string, UnityEngine.Color>
    {
    }
}
