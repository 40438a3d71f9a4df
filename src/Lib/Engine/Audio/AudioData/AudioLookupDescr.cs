/*
 * One lookup row of a bank: the comma-separated Lookup names and Value entries become parallel
 * arrays through the converter, and EventObject is the event that AudioBankDescr.PickEvent returns
 * when the row matches.
 */
namespace Lib.Engine.Audio.AudioData
{
    using Lib.Core.Converter;
    using Lib.Engine.Descriptor;

    using Newtonsoft.Json;

    public class AudioLookupDescr : Descr
    {
        public string Bank;

        [JsonConverter(typeof(CommaSeparatedStringArrayConverter))]
        public string[] Lookup;

        [JsonConverter(typeof(CommaSeparatedStringArrayConverter))]
        public string[] Value;

        public string Event;
        public AudioEventDescr EventObject;
    }
}
