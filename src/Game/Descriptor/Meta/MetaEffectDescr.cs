/*
 * A meta object descriptor subtype with no members of its own.
 */
using UnityEngine;
using Lib.Core.Data;
using Lib.Engine.Descriptor;

namespace Game.Descriptor.Meta
{
    public class MetaEffectDescr : MetaObjectDescr
    {
    }
}
