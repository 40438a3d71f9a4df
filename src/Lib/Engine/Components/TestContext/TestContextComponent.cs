/*
 * Writes typed test values into a Context. Each TestContextData entry stores its value as a
 * string, and Write converts it according to ContextType before assigning context[Name].
 * WriteContext applies the entries in array order, so a later entry with the same Name overwrites
 * an earlier one.
 */
using System;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core;

namespace Lib.Engine.Components.TestContext
{
    public class TestContextComponent : MonoBehaviour
    {
        public enum ValueType
        {
            String,
            Float,
            Int
        }

        [Serializable]
        public class TestContextData : TaldevexObject
        {
            public ValueType ContextType;
            public string Name;
            public string Value;

            public void Write(Context context)
            {
                switch(ContextType)
                {
                    case ValueType.String:
                        context[Name] = Value;
                        break;
                    case ValueType.Int:
                        // A value that fails to parse is skipped, leaving any existing context
                        // entry unchanged; float.TryParse here uses the current culture's number
                        // format.
                        int foundVal;
                        if(int.TryParse(Value, out foundVal))
                        {
                            context[Name] = foundVal;
                        }
                        break;
                    case ValueType.Float:
                        float fVal;
                        if(float.TryParse(Value, out fVal))
                        {
                            context[Name] = fVal;
                        }
                        break;
                }
            }
        }

        public TestContextData[] ContextValues;

        public void WriteContext(Context context)
        {
            if(ContextValues != null)
            {
                int len = ContextValues.Length;
                for(int ix = 0; ix < len; ++ix)
                {
                    ContextValues[ix].Write(context);
                }
            }
        }
    }
}
