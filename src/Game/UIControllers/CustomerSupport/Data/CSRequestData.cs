/*
 * Holds the support request payload. Its fields map through Newtonsoft JsonProperty attributes to
 * the lower-case key names that are posted, and the extra data nests under "extra".
 */
using Lib.Core;
using Lib.Core.Logging.Targets;

using Newtonsoft.Json;


namespace Game.UIControllers.CustomerSupport.Data
{
    public class CSSupportRequestData : TaldevexObject
    {
        [JsonProperty("email")]
        public string Email;

        [JsonProperty("name")]
        public string Name;

        [JsonProperty("game")]
        public string Game;

        [JsonProperty("subject")]
        public string Subject;

        [JsonProperty("description")]
        public string Description;

        [JsonProperty("category")]
        public string Category;

        [JsonProperty("extra")]
        public CSSupportRequestExtraData Extra;

    }


    public class CSSupportRequestExtraData : TaldevexObject
    {
        [JsonProperty("user_id")]
        public string UserId;

        /// <summary>
        /// The support form always sets this to true.
        /// </summary>
        [JsonProperty("mobile")]
        public bool IsMobileDevice;

        [JsonProperty("operating_system")]
        public string OperatingSystem;

        [JsonProperty("planet")]
        public int Planet;

        [JsonProperty("sector")]
        public int Sector;

        /// <summary>
        /// The device context is serialized as a nested object, not as a string.
        /// </summary>
        [JsonProperty("device_info")]
        public BugContext DeviceInfo;

        /// <summary>
        /// Carries the earlier error log text gathered by the support form.
        /// </summary>
        [JsonProperty("previous_errors")]
        public string PreviousErrors;
    }
}
