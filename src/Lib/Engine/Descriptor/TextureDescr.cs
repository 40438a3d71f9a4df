/*
 * Wraps a given texture in a descriptor, with its Loading flag starting out false.
 */
using Lib.Core;
using UnityEngine;

namespace Lib.Engine.Descriptor
{
    public class TextureDescr : Descr
    {
        public Texture Texture;
        public bool Loading;

        public TextureDescr(Texture tex)
        {
            Texture = tex;
            Loading = false;
        }
    }
}
