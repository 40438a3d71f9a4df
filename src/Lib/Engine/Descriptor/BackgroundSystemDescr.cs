/*
 * Holds four lists of backgrounds, one per view kind. Each list entry holds an array of viewports.
 * One Serialize pass covers the whole tree: the descriptor serializes each list, the array
 * serializer calls Element.Serialize for each entry, and that calls BackgroundViewport.Serialize
 * for each viewport.
 */
using Lib.Core.Data;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// The list of backgrounds for each kind of view ("background/descriptors/backgrounds_unity.txt"): each element is a
	/// stack of background viewports, each drawing one background mesh descriptor.
	/// </summary>
	public class BackgroundSystemDescr : Descr
	{
		public struct BackgroundViewport : ISerializable
		{
			public string Url;
			public string Viewport;
			public string DynamicViewportName;
			public bool PlanetSpace;
			public int AnimatedTextureCount;
			public float AnimatedTextureSpeed;

			/// <summary>
			/// Fields pass through the serializer in declaration order, and the same calls serve
			/// reading and writing. Reordering or inserting a field therefore changes the layout
			/// that existing data was written in.
			/// </summary>
			public void Serialize(ISerializer serializer)
			{
				Url = serializer.SerializeString(Url);
				Viewport = serializer.SerializeString(Viewport);
				DynamicViewportName = serializer.SerializeString(DynamicViewportName);
				PlanetSpace = serializer.SerializeBool(PlanetSpace);
				AnimatedTextureCount = serializer.SerializeInt(AnimatedTextureCount);
				AnimatedTextureSpeed = serializer.SerializeFloat(AnimatedTextureSpeed);
			}
		}

		public struct Element : ISerializable
		{
			public BackgroundViewport[] Viewports;

			public void Serialize(ISerializer serializer)
			{
				Viewports = serializer.SerializeArrayOfStructs(Viewports);
			}
		}

		/// <summary>
		/// A freshly constructed descriptor has zero elements in each list rather than null.
		/// </summary>
		public Element[] BaseBackgrounds = new Element[0];
		public Element[] PlanetBackgrounds = new Element[0];
		public Element[] SectorBackgrounds = new Element[0];
		public Element[] CombatBackgrounds = new Element[0];

		public BackgroundSystemDescr() : base()
		{
		}

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			// The four lists are serialized in a fixed order after the base fields. Keep this
			// order so written data reads back into the same lists.
			BaseBackgrounds = serializer.SerializeArrayOfStructs(BaseBackgrounds);
			PlanetBackgrounds = serializer.SerializeArrayOfStructs(PlanetBackgrounds);
			SectorBackgrounds = serializer.SerializeArrayOfStructs(SectorBackgrounds);
			CombatBackgrounds = serializer.SerializeArrayOfStructs(CombatBackgrounds);
		}
	}
}
