namespace Lib.Engine.Audio.AudioData
{
    using System.Collections.Generic;

    using Lib.Engine.Descriptor;

    /// <summary>
    /// Sound pool descriptor.
    /// </summary>
    public class AudioPoolDescr : Descr
    {
        /// <summary>
        /// Gets or sets Pool name.
        /// </summary>
        public string Pool;
        public int Channels32;
        public int Channels16;
        public int Channels8;

        /// <summary>
        /// Starts as an empty list rather than null, so it can be appended to directly.
        /// </summary>
        public List<SoundObject> SoundObjects = new List<SoundObject>();
    }
}
