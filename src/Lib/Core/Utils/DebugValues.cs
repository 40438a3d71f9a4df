using Lib.Core.Data;
using Lib.Core.Logging;
using UnityEngine;

namespace Lib.Core.Utils
{
    /// <summary>
    /// Debugging values, create the gameobject of this class in your scene and then use values declared
    /// here on a variable that changes.
    /// Note, don't make this class static as we're not linking the class to a gameobject in the scene
    /// </summary>
    public class DebugValues : MonoBehaviour
    {
        /// <summary>
        /// Static access point, null until an instance is constructed.
        /// </summary>
        public static DebugValues DV;

        //Animations
        public float Ax = 0.0f;
        public float Ay = 0.0f;

        //Offsets
        public float Ox = 0.0f;
        public float Oy = 0.0f;
        public float Ow = 0.0f;
        public float Oh = 0.0f;

        public DebugValues()
        {
            // DV refers to the most recently constructed instance, so creating a second one
            // replaces the first.
            DV = this;
        }
    }
}
