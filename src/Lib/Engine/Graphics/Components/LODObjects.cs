/*
 * Unity component that stores a serialized list of name and URL string pairs, one entry per
 * texture property.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Logging;


namespace Lib.Engine.Graphics.Components
{
    public class LODObjects : MonoBehaviour
    {
     
        [Serializable]
        public struct TextureProperty
        {
            public string Name;
            public string Url;
        }

        public List<TextureProperty> TextureProperties;

    }

}
