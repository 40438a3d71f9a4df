/*
 * Top of the entity tree: it has id root, claims every hit test and reports the EntityManager
 * singleton as its owner.
 */
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Entity
{
	public class Root : Entity
	{
		public Root() : base() 
		{ 
			Id = "root";
		}
		
		public override Entity FindThisAt(Vector2 pos)
		{
			return this;
		}
		
		public override EntityManager Owner {
			get { return Singleton<EntityManager>.Inst; }
		}
	}
}
