/*
 * Lists named effect objects. After loading, each name N has its descriptor loaded from
 * "N/descriptor.txt" as a child, so the list becomes ready only once all of them have loaded. Each
 * loaded effect is stored under its name, and the texture atlas of every sprite event is fetched
 * from Gfx and kept once per atlas URL.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;

namespace Lib.Engine.Descriptor
{	
	// FxList, a set of Fx lists, with relative times. 
	public class FxList : Descr
	{		
		// nested structs
		public struct Asset : ISerializable
		{
			public string Name;
			public void Serialize(ISerializer serializer)
			{
				Name = serializer.SerializeString(Name);
			}
		}
		
		public struct RootData : ISerializable
		{
			public Asset[] assets;
			public void Serialize(ISerializer serializer)
			{
				assets = serializer.SerializeArrayOfStructs<Asset>(assets);
			}
		}

		public RootData 								Root;
		public Dictionary<string,FxObjectDescr> 		mObjectsDescrDictionary = new Dictionary<string,FxObjectDescr>();
		public Dictionary<string,GfxTextureAtlas> 		mTextureAtlases         = new Dictionary<string,GfxTextureAtlas>();
		
		public FxList() : base() {}

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			Root.Serialize(serializer);
		}

		public override void AfterLoad(string parentUrl)
		{
			base.AfterLoad(parentUrl);

			// For example, the name "explosion" loads "explosion/descriptor.txt", and the name
			// comes back to OnFxDescrLoaded as the key.
			for( int i=0,n=Root.assets.Length; i<n; ++i)
			{
				string name = Root.assets[i].Name;
				string url = name+"/descriptor.txt";
				DescrManager.Inst.LoadChild(parentUrl, url, Call<Descr>.Make<string>(OnFxDescrLoaded, name));
			}
		}

		/// <summary>
		/// Only sprite events carry atlases; other event types are skipped. An atlas URL already in
		/// the dictionary is not fetched again, even when it is shared between effects.
		/// </summary>
		void LoadTextureAtlases(FxObjectDescr fxObjDescr){
			int eventsCount = fxObjDescr.Events.Count;
			for (int j = 0; j < eventsCount; j++){
				FxObjectEventDescrSprite spritedescr = fxObjDescr.Events[j] as FxObjectEventDescrSprite;
				if(spritedescr != null){
					string atlasUrl = spritedescr.AtlasUrl;
					if (!mTextureAtlases.ContainsKey(atlasUrl)){
						var atlas = Singleton<Gfx>.Inst.GetTextureAtlas(atlasUrl, spritedescr);
						mTextureAtlases.Add(atlasUrl,atlas);
					}
				}
			}
		}
		
		void OnFxDescrLoaded(Descr d, string name)
		{
			var fxObjDescr = d as FxObjectDescr;
			DebugUtils.Assert(fxObjDescr != null);
			// Dictionary.Add throws ArgumentException on a repeated key, so asset names in the
			// list must be unique.
			mObjectsDescrDictionary.Add(name, fxObjDescr);
			LoadTextureAtlases(fxObjDescr);
		}
	}
	
}
