/*
 * Holds the layout and input settings of an entity: docking, stretching, area, draw order, id,
 * context and event and drag flags. Serialize passes each field through the serializer, after the
 * base fields, in a fixed order. CreateEntity gives the whole descriptor to the entity manager,
 * which builds the entity by the Class string.
 */
using System;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Engine.Entity;

namespace Lib.Engine.Descriptor
{	
	// Entity descriptors allow entities (i.e. GameObjects) to be defined as JSON descriptors. 
	// To define a new Entity, create the entity object, then register it with EntityManager.
	[Serializable]
	public class EntityDescr : Descr, ISerializable, IEntityDesc
	{
		public Entity.Entity.DockMode 	Dock 				= Entity.Entity.DockMode.CENTER;
		public Vector2 					DockOffset 			= new Vector2(0,0);
		public Entity.Entity.StretchMode 		Stretch 			= Entity.Entity.StretchMode.NONE;
		public Vector2 					StretchOffset 		= new Vector2(0,0);
		public bool 					DocksToVideoRect 	= false;
		public String 					Id;
		public String 					Class;
		public Rect						Area;
		/// <summary>
		/// Starts at int.MaxValue and keeps that value unless serialization assigns another.
		/// </summary>
		public int 						Order 				= int.MaxValue;
		public String 					Context;
		public bool 					NoEvents;
		public bool 					IsDraggable;
		public bool 					IsDroppable;

		public EntityDescr() : base() {}

		/// <summary>
		/// Class selects what the entity manager builds, and this descriptor is passed along as its
		/// settings.
		/// </summary>
		public virtual Entity.Entity CreateEntity(){
			return Singleton<EntityManager>.Inst.CreateEntity(Class, this);
		}

		/// <summary>
		/// Enums go through the serializer as ints by casting. Vector and rect fields pass their
		/// Val, and each returned value replaces the field.
		/// </summary>
		public override void Serialize(ISerializer serializer)
		{
			base.Serialize(serializer);
			Dock 				= (Entity.Entity.DockMode)serializer.SerializeInt((int)Dock);
			DockOffset.Val 		= serializer.SerializeVec2(DockOffset.Val);
			Stretch 			= (Entity.Entity.StretchMode)serializer.SerializeInt((int)Stretch);
			StretchOffset.Val 	= serializer.SerializeVec2(StretchOffset.Val);
			DocksToVideoRect 	= serializer.SerializeBool(DocksToVideoRect);
			Id 					= serializer.SerializeString(Id);
			Class 				= serializer.SerializeString(Class);
			Area.Val 			= serializer.SerializeRect(Area.Val);
			Order 				= serializer.SerializeInt(Order);
			Context 			= serializer.SerializeString(Context);
			NoEvents 			= serializer.SerializeBool(NoEvents);
			IsDraggable 		= serializer.SerializeBool(IsDraggable);
			IsDroppable 		= serializer.SerializeBool(IsDroppable);
		}
	}
}
