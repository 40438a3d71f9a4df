using Lib.Core.Data;
using Lib.Core.Process;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// Base of descriptors drawn from a texture atlas. Url names the image as "atlasUrl:key".
	/// </summary>
	public class AtlasBaseDescr : Descr
	{
		public string Url;

		private AtlasDescr mAtlas;

		public AtlasBaseDescr() : base()
		{
		}

		/// <summary>
		/// The atlas part of Url (before the ':').
		/// </summary>
		public string AtlasUrl
		{
			get
			{
				if (Url == null)
				{
					return null;
				}
				int split = Url.IndexOf(':');
				return split > 0 ? Url.Substring(0, split) : Url;
			}
		}

		/// <summary>
		/// The image key inside the atlas (after the ':'), or the whole Url when it names no key.
		/// </summary>
		public string AtlasKey
		{
			get
			{
				if (Url == null)
				{
					return null;
				}
				int split = Url.IndexOf(':');
				return split >= 0 ? Url.Substring(split + 1) : Url;
			}
		}

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			Url = serializer.SerializeString(Url);
		}

		/// <summary>
		/// Loads the atlas with the descriptor, so that the display can be built from it at once.
		/// </summary>
		public override void AfterLoad(string parentUrl)
		{
			base.AfterLoad(parentUrl);
			string atlasUrl = AtlasUrl;
			if (!string.IsNullOrEmpty(atlasUrl) && atlasUrl != parentUrl)
			{
				DescrManager.Inst.LoadChild(parentUrl, atlasUrl, Call<Descr>.Make(OnAtlasLoaded));
			}
		}

		private void OnAtlasLoaded(Descr atlas)
		{
			mAtlas = atlas as AtlasDescr;
		}

		/// <summary>
		/// The atlas descriptor once loaded.
		/// </summary>
		public AtlasDescr Atlas
		{
			get { return mAtlas; }
		}
	}
}
