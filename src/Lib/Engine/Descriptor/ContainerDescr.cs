/*
 * Describes a composite display. Serialize reads its area, hot spot, caching flag and elements.
 * AfterLoad then asks DescrManager for each element's own descriptor under the container's url,
 * and each callback stores the loaded descriptor on its element. CreateDisplay hands the whole
 * descriptor to a GfxContainer, which reads the elements from it.
 */
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Display;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// A display made of several child displays, each loaded from its own descriptor url and placed by its indent.
	/// </summary>
	public class ContainerDescr : DisplayDescr
	{
		/// <summary>
		/// A class rather than a struct, so the element passed to the load callback is the same
		/// object kept in Elements. Setting its Descr is therefore seen by the container.
		/// </summary>
		public class Element : ISerializable
		{
			public string Url;
			public Lib.Core.Data.Rect Indent;
			public float FrameSpeed;
			public string Value;
			public int StartingFrame;
			public bool IsMirrored;

			/// <summary>
			/// Not serialised. It stays null until its url loads, and it stays null for an element
			/// with an empty Url.
			/// </summary>
			public Descr Descr;

			public void Serialize(ISerializer serializer)
			{
				Url = serializer.SerializeString(Url);
				Indent.Val = serializer.SerializeRect(Indent.Val);
				FrameSpeed = serializer.SerializeFloat(FrameSpeed);
				Value = serializer.SerializeString(Value);
				StartingFrame = serializer.SerializeInt(StartingFrame);
				IsMirrored = serializer.SerializeBool(IsMirrored);
			}
		}

		public Lib.Core.Data.Rect Area;
		public Lib.Core.Data.Vector2 HotSpot;
		public bool CacheAnimationTimeline;
		public Element[] Elements = new Element[0];

		public ContainerDescr() : base()
		{
		}

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			Area.Val = serializer.SerializeRect(Area.Val);
			HotSpot.Val = serializer.SerializeVec2(HotSpot.Val);
			CacheAnimationTimeline = serializer.SerializeBool(CacheAnimationTimeline);
			Elements = serializer.SerializeArrayOfClasses(Elements);
		}

		public override void AfterLoad(string parentUrl)
		{
			base.AfterLoad(parentUrl);
			for (int i = 0; i < Elements.Length; i++)
			{
				Element element = Elements[i];
				if (!string.IsNullOrEmpty(element.Url))
				{
					DescrManager.Inst.LoadChild(parentUrl, element.Url, Call<Descr>.Make<Element>(OnElementLoaded, element));
				}
			}
		}

		private void OnElementLoaded(Descr descr, Element element)
		{
			element.Descr = descr;
		}

		public override GfxDisplay CreateDisplay(string viewport = null, bool mirrored = false)
		{
			return new GfxContainer(this, viewport);
		}
	}
}
