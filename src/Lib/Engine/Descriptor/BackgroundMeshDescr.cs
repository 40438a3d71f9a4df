/*
 * Describes a background built from layers of atlas images, and CreateMeshInstance hands the
 * descriptor to a GfxMeshAtlasInstanceBackground. Serialize passes each field to the serializer
 * and keeps what it returns: first the base class's fields, then the layers, then the settings of
 * the whole background. Each Layer and Element does the same for its own fields.
 */
using Lib.Core.Data;
using Lib.Engine.Graphics;
using UnityEngine;

namespace Lib.Engine.Descriptor
{
	/// <summary>
	/// A background drawn as one mesh of many atlas images scattered in depth: layers of elements, placed at random
	/// (or after a distribution map) between the layer's near and far distance, tinted by fog.
	/// </summary>
	public class BackgroundMeshDescr : MeshDescr
	{
		public struct Element : ISerializable
		{
			public string Url;
			public float Width;
			public float Height;
			public bool ScaleToBackgroundSize;

			public void Serialize(ISerializer serializer)
			{
				Url = serializer.SerializeString(Url);
				Width = serializer.SerializeFloat(Width);
				Height = serializer.SerializeFloat(Height);
				ScaleToBackgroundSize = serializer.SerializeBool(ScaleToBackgroundSize);
			}
		}

		public class Layer : ISerializable
		{
			public Element[] Elements = new Element[0];
			public int Count;
			public bool Dynamic;
			public string DistributionMapUrl;
			/// <summary>
			/// XOffset, YOffset, MinRadius and MaxRadius start at -1 unless the data gives them.
			/// </summary>
			public float XOffset = -1f;
			public float YOffset = -1f;
			public float ZMin;
			/// <summary>
			/// The depth range starts as 0 to 1.
			/// </summary>
			public float ZMax = 1f;
			public float MinRadius = -1f;
			public float MaxRadius = -1f;
			/// <summary>
			/// Fog starts as fully transparent black over a fog range of 0 to 1.
			/// </summary>
			public Color32 FogColor = new Color32(0, 0, 0, 0);
			public float FogZMin;
			public float FogZMax = 1f;
			public bool DistanceSpread;
			public bool Rotate;

			public void Serialize(ISerializer serializer)
			{
				Elements = serializer.SerializeArrayOfStructs(Elements);
				Count = serializer.SerializeInt(Count);
				Dynamic = serializer.SerializeBool(Dynamic);
				DistributionMapUrl = serializer.SerializeString(DistributionMapUrl);
				XOffset = serializer.SerializeFloat(XOffset);
				YOffset = serializer.SerializeFloat(YOffset);
				ZMin = serializer.SerializeFloat(ZMin);
				ZMax = serializer.SerializeFloat(ZMax);
				MinRadius = serializer.SerializeFloat(MinRadius);
				MaxRadius = serializer.SerializeFloat(MaxRadius);
				// Color32 is handled one byte per channel, in r, g, b, a order.
				FogColor.r = serializer.SerializeByte(FogColor.r);
				FogColor.g = serializer.SerializeByte(FogColor.g);
				FogColor.b = serializer.SerializeByte(FogColor.b);
				FogColor.a = serializer.SerializeByte(FogColor.a);
				FogZMin = serializer.SerializeFloat(FogZMin);
				FogZMax = serializer.SerializeFloat(FogZMax);
				DistanceSpread = serializer.SerializeBool(DistanceSpread);
				Rotate = serializer.SerializeBool(Rotate);
			}
		}

		/// <summary>
		/// No initializer, so it stays null until Serialize assigns it.
		/// </summary>
		public Layer[] Layers;
		public Lib.Core.Data.Vector2 BackgroundSize;
		public int LODLevel;
		public string AlphaBlendMode = "blend";
		/// <summary>
		/// Opaque white unless the data gives a colour.
		/// </summary>
		public Color32 Color = new Color32(255, 255, 255, 255);
		public float TotalZMin;
		public float TotalZDistance = 1f;
		public float DistanceMultiplier = 1f;
		public float MinRadius = -1f;
		public float MaxRadius = -1f;

		public BackgroundMeshDescr() : base()
		{
		}

		/// <summary>
		/// Each call builds a new instance tied to this descriptor.
		/// </summary>
		public override GfxMeshAtlasInstance CreateMeshInstance()
		{
			return new GfxMeshAtlasInstanceBackground(this);
		}

		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			// Layers come before the background's own values, and each Layer handles its Elements
			// before its other fields.
			Layers = serializer.SerializeArrayOfClasses(Layers);
			BackgroundSize.Val = serializer.SerializeVec2(BackgroundSize.Val);
			LODLevel = serializer.SerializeInt(LODLevel);
			AlphaBlendMode = serializer.SerializeString(AlphaBlendMode);
			Color.r = serializer.SerializeByte(Color.r);
			Color.g = serializer.SerializeByte(Color.g);
			Color.b = serializer.SerializeByte(Color.b);
			Color.a = serializer.SerializeByte(Color.a);
			TotalZMin = serializer.SerializeFloat(TotalZMin);
			TotalZDistance = serializer.SerializeFloat(TotalZDistance);
			DistanceMultiplier = serializer.SerializeFloat(DistanceMultiplier);
			MinRadius = serializer.SerializeFloat(MinRadius);
			MaxRadius = serializer.SerializeFloat(MaxRadius);
		}
	}
}
