/*
 * Describes a bitmap font: texture URL and size, glyph rectangles and offsets, kerning pairs and a
 * space width. After the font loads, Init turns pixel rectangles into UV coordinates and
 * re-indexes the glyphs by character Id. AfterLoad then loads the texture as a child of this font,
 * so the font stays pending until the texture arrives, and OnAtlasTextureLoaded stores it.
 */
using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Descriptor
{
	public class FontDescr : Descr
	{
		// nested structs
		public struct Character : ISerializable
		{
			public int	Id;
			public int	X;
			public int	Y;
			public int	Width;
			public int	Height;
			public int 	XOffset;
			public int 	YOffset;
			public int 	XAdvance;

			public float UMin;
			public float VMin;
			
			public float UMax;
			public float VMax;

			/// <summary>
			/// The float parameters make these float divisions. For example, X 64, Width 32 and w
			/// 256 give UMin 0.25 and UMax 0.375.
			/// </summary>
			public void Init(float w, float h){
				UMin = X/w;
				UMax = (X+Width)/w;
				VMin = Y/h;
				VMax = (Y+Height)/h;
			}

			// serializer
			public void Serialize(ISerializer serializer){
				Id 			= serializer.SerializeInt(Id);
				X 			= serializer.SerializeInt(X);
				Y 			= serializer.SerializeInt(Y);
				Width 		= serializer.SerializeInt(Width);
				Height 		= serializer.SerializeInt(Height);
				XOffset 	= serializer.SerializeInt(XOffset);
				YOffset 	= serializer.SerializeInt(YOffset);
				XAdvance 	= serializer.SerializeInt(XAdvance);
				UMin 		= serializer.SerializeFloat(UMin);
				VMin 		= serializer.SerializeFloat(VMin);
				UMax 		= serializer.SerializeFloat(UMax);
				VMax 		= serializer.SerializeFloat(VMax);
			}
		}

		public struct Kerning : ISerializable
		{
			public int First;
			public int Second;
			public int Amount;
			public void Serialize(ISerializer serializer)
			{
				First = serializer.SerializeInt(First);
				Second = serializer.SerializeInt(Second);
				Amount = serializer.SerializeInt(Amount);
			}
		}
		
		// descr fields
		public string 			Url;

		public int				Width;
		public int				Height;
		
		public Character[] 		Characters;
		public Kerning[] 		Kernings;
		
		public float			SpaceWidth;
		
		// internal assets
		private Texture2D		mTexture;

		public FontDescr() : base() {
			SpaceWidth = 0;
		}

		public Texture2D Texture{ get { return mTexture; } }

		public override void Serialize(ISerializer serializer){
			base.Serialize(serializer);
			
			Url			 = serializer.SerializeString(Url);
			Width		 = serializer.SerializeInt(Width);
			Height		 = serializer.SerializeInt(Height);
			Characters 	 = serializer.SerializeArrayOfStructs<Character>(Characters);
			Kernings	 = serializer.SerializeArrayOfStructs<Kerning>(Kernings);
			SpaceWidth   = serializer.SerializeFloat(SpaceWidth);
		}
		
		/// <summary>
		/// Must run only once, since it replaces Characters with an array indexed by Id.
		/// </summary>
		public void Init()
		{
			// determine size of characters array, containing indices sequential from zero
			int maxEntry = 0;
			for( int i=0,n = Characters.Length; i<n; ++i)
			{
				if( Characters[i].Id > maxEntry)
				{
					maxEntry = Characters[i].Id;
				}
			}
			
			// The array length is the largest Id plus one. For example, Ids 32 and 65 give 66
			// slots, where unused slots stay as zeroed structs and a repeated Id keeps the later
			// glyph.
			Character[] chars = new Character[maxEntry+1];
			for( int i=0,n = Characters.Length; i<n; ++i)
			{
				// Init runs on the array element itself, so the copy stored in chars already
				// carries the computed UVs.
				Characters[i].Init(Width, Height);
				chars[Characters[i].Id] = Characters[i];
			}
			Characters = chars;
			
			char spaceChar = ' ';
			// SpaceWidth comes from the space glyph only when the array reaches that Id; otherwise
			// it keeps its serialized value.
			if(spaceChar < Characters.Length)
			{
				SpaceWidth = Characters[spaceChar].Width;
			}
		}
		
		// override
		public override void AfterLoad(string parentUrl)
		{
			Init();
			// parentUrl is this font's own URL, so the texture counts as its child and holds the
			// font back until the texture is ready.
			DescrManager.Inst.LoadChild(parentUrl, Url, Call<Descr>.Make(OnAtlasTextureLoaded));
		}
		
		// callback
		void OnAtlasTextureLoaded(Descr texture)
		{
			TextureDescr t = texture as TextureDescr;
			// The child is expected to be the TextureDescr built for a bitmap asset.
			mTexture = (Texture2D)t.Texture;
		}
	};	
}
