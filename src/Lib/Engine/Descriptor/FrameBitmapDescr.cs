using System.ComponentModel;
using System.Runtime.Serialization;
using Lib.Core.Data;
using Lib.Core.Converter;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Lib.Engine.Descriptor
{
    // Frame bitmap descriptors. Characters, animated doodads, et cetera. Used to define animated bitmaps,
	// animation sequences are read off the bitmap atlas file, named with indices.
	public class FrameBitmapDescr : BitmapDescr
	{
        /// <summary>
        /// EnumMember makes the values "off" and "on" in JSON.
        /// </summary>
        [TypeConverter(typeof(StringEnumConverter))]
        public enum OnOff
		{
			[EnumMember(Value = "off")]
			Off,
			[EnumMember(Value = "on")]
			On
		};
		
		public float		FrameSpeed = 15.0f;
		/// <summary>
		/// BoolConverter covers the JSON form; the ISerializer path uses SerializeBool.
		/// </summary>
		[JsonConverter(typeof(BoolConverter))]
		public bool			FrameRateOverride = false;
		public int			Loops = -1;		// should play forever: -1, loops: 1...n

        public FrameBitmapDescr() : base() {}

		public override void Serialize(ISerializer serializer){
			base.Serialize(serializer);
			
			FrameSpeed        = serializer.SerializeFloat(FrameSpeed);
			FrameRateOverride = serializer.SerializeBool(FrameRateOverride);
			Loops             = serializer.SerializeInt(Loops);
		}

		public override GfxDisplay CreateDisplay(string viewport = null, bool mirrored = false)
        {
			// Each call builds a new sprite. InitAnimator runs only after Init.
			var obj = new GfxSprite();
			obj.IsMirrored = mirrored;
			obj.Init(viewport, mUrl, null, (BitmapDescr) this);
			obj.InitAnimator(this);
			return obj;
		}
	}
}
