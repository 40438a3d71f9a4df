namespace Lib.Engine.Audio.AudioData
{
    using Lib.Engine.Descriptor;

    /// <summary>
    /// Sound category descriptor.
    /// </summary>
    public class AudioCategoryDescr : Descr
    {
        public delegate void OnVolumeAdjust();

        /// <summary>
        /// Raised on every Volume assignment, even when the value is unchanged.
        /// </summary>
        public event OnVolumeAdjust onVolumeAdjust;

        /// <summary>
        /// Private backing field for category name.
        /// </summary>
        private string mCategory;

        /// <summary>
        /// Private backing field for volume.
        /// </summary>
        private float mVolume = 1f;

        public CategoryMuteGroup MuteGroup = CategoryMuteGroup.Sound;
        
        public int PanDist;    // category panning distance
        public float Zoom;        // category zoom

        public AudioCategoryDescr CategoryObject;
        
        public float MinimumEventRepeatTime = 0f; // Used for limiting how often a cat event is allowed to repeat

        /// <summary>
        /// Gets or sets Category.
        /// </summary>
        public string Category
        {
            get
            {
                return this.mCategory;
            }

            set
            {
                this.mCategory = value;
                // Only the exact, case-sensitive "MUSIC" changes the group. Any other name leaves
                // the current group, so it is not reset back to Sound.
                switch (value)
                {
                    case "MUSIC":
                        this.MuteGroup = CategoryMuteGroup.Music;
                        break;
                }
            }
        }

        /// <summary>
        /// Gets or sets Volume.
        /// </summary>
        public float Volume
        {
            get
            {
                return this.mVolume;
            }

            set
            {
                this.mVolume = value;
                if (this.onVolumeAdjust != null)
                {
                    this.onVolumeAdjust();
                }
            }
        }
    }
}
