/*
 * Describes a mesh for a module fire arc built from a cap item and a fill item, each with a url, a
 * width and an RGBA colour. Serialize writes the base mesh fields, then the blend mode, then both
 * items. CreateMeshInstance turns the descriptor into a ModuleFireArcMesh and passes it through
 * ProcessCreatedMesh before returning it.
 */
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Game.Visual;

namespace Game.Descriptor.Combat
{
    public class ModuleFireArcDescr : MeshDescr
    {
        public class Item
        : TaldevexObject
        , ISerializable
        {
            public string Url;
            public float  Width = 1.0f;
            public UnityEngine.Color32 Color = Color32Utils.White;

            /// <summary>
            /// These byte accessors read and write the colour channels in place; this works because
            /// Color is a field, so the struct itself is changed rather than a copy.
            /// </summary>
            public byte r { get { return this.Color.r; } set { this.Color.r = value; } }
            public byte g { get { return this.Color.g; } set { this.Color.g = value; } }
            public byte b { get { return this.Color.b; } set { this.Color.b = value; } }
            public byte a { get { return this.Color.a; } set { this.Color.a = value; } }

            public void Serialize(ISerializer serializer)
            {
                this.Url    = serializer.SerializeString(this.Url);
                this.Width  = serializer.SerializeFloat( this.Width);
                // The channels are serialised as four separate bytes in r, g, b, a order, after
                // Url and Width.
                this.Color.r= serializer.SerializeByte(  this.Color.r);
                this.Color.g= serializer.SerializeByte(  this.Color.g);
                this.Color.b= serializer.SerializeByte(  this.Color.b);
                this.Color.a= serializer.SerializeByte(  this.Color.a);
            }
        }

        public string AlphaBlendMode = "add";
        public Item Cap;
        public Item Fill;

        public override void Serialize(ISerializer serializer)
        {
            base.Serialize(serializer);
            this.AlphaBlendMode = serializer.SerializeString(this.AlphaBlendMode);
            // SerializeClass does not return Item itself, hence the casts back to Item.
            this.Cap  = (Item) serializer.SerializeClass(this.Cap);
            this.Fill = (Item) serializer.SerializeClass(this.Fill);
        }
        
        public override GfxMeshAtlasInstance CreateMeshInstance()
        {
            ModuleFireArcMesh mesh = new ModuleFireArcMesh(this);
            this.ProcessCreatedMesh(mesh);
            return mesh;
        }
    }
}
