namespace Lib.Engine.Audio.AudioData
{
    using Lib.Engine.Descriptor;

    /// <summary>
    /// Descriptor for audio banks.
    /// </summary>
    public class AudioBanksDescr : Descr
    {
        /// <summary>
        /// Gets or sets banks.
        /// </summary>
        public AudioBankDescr[] banks;
    }

    /// <summary>
    /// Descriptor for audio categories.
    /// </summary>
    public class AudioCategoriesDescr : Descr
    {
        /// <summary>
        /// Gets or sets categories.
        /// </summary>
        public AudioCategoryDescr[] categories;
    }

    /// <summary>
    /// Descriptor for audio resource pools.
    /// </summary>
    public class AudioPoolsDescr : Descr
    {
        /// <summary>
        /// Gets or sets pools.
        /// </summary>
        public AudioPoolDescr[] pools;
    }

    /// <summary>
    /// Descriptor for audio event descriptors.
    /// </summary>
    public class AudioEventsDescr : Descr
    {
        /// <summary>
        /// Gets or sets events.
        /// </summary>
        public AudioEventDescr[] events;
    }

    /// <summary>
    /// Descriptor for audio event name lookup descriptors.
    /// </summary>
    public class AudioLookupsDescr : Descr
    {
        /// <summary>
        /// Gets or sets lookups.
        /// </summary>
        public AudioLookupDescr[] lookups;
    }
}
