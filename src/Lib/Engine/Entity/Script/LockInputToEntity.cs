using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Lib.Core.Utils;
using Lib.Core.Process;

namespace Lib.Engine.Entity.Script
{
	/// <summary>
	/// This script lets you lock a specific entity so that no input is received unless
	/// it is inside it.  Useful for tutorials to get people to do things a certain way.
	/// </summary>
	public class LockInputToEntity : Entity
	{
		private List<Entity> mEntities = new List<Entity>();
		private List<Entity> mInputLockParentRestrictions;
		private bool mEntered;
		private bool mIncludeChildren;

		public LockInputToEntity() : base() {}
		
		public override void Dispose() {
			base.Dispose();
			mEntities = null;
		}

		public List<Entity> LockedEntities {
			get { return mEntities; }
			set { mEntities = value; }
		}

		public List<Entity> InputLockParentRestrictions {
			get { return mInputLockParentRestrictions; }
			set { mInputLockParentRestrictions = value; }
		}

		public bool IncludeChildren {
			set { mIncludeChildren = value; }
		}

		public override Entity FindThisAt(Vector2 pos)
		{
			// HACK: To avoid the infinite loop in FindAt()
			if(mEntered)
			{
				// The FindAt call below can lead back here. The nested call gets null instead of
				// recursing again.
				return null;
			}
			
			mEntered = true;


			// Result by default: this entity takes the hit unless the hit lands on a locked
			// entity, or inside one when IncludeChildren is set. A null LockedEntities list, as
			// after Dispose, makes this entity take every hit.
			Entity entity = this;

			if (mEntities != null) {
				Entity hitEntity = Singleton<EntityManager>.Inst.EntityRoot.FindAt(pos.x, pos.y);
				bool returnHitEntity = false;
				
				// If we have a restriction to parents, check if the hit object has that parent, if we do allow the currect
				// entity to be hit.
				if (mInputLockParentRestrictions != null) {
					returnHitEntity = true;
					// Walks from the hit entity itself upward. The previous check also stops at an
					// entity that is its own parent.
					for (Entity previous = null, parent = hitEntity; parent != null && parent != previous && returnHitEntity; previous = parent, parent = parent.Parent) {
						if (mInputLockParentRestrictions.Contains(parent)) {
							returnHitEntity = false;
							break;
						}
					}
				}

				// Hits with no restricted ancestor pass straight through, so the lock applies only
				// inside the restricted subtrees.
				if (returnHitEntity) {
					entity = hitEntity;
				} else {
					// Check the exact entity restricted
					foreach(Entity e in mEntities) {
						if (hitEntity == e) {
							entity = hitEntity;
						}
					}
					
					// Check whether the hit entity lies inside a locked entity
					if (mIncludeChildren && entity == this) {
						// Only runs when the exact match failed. It stops at the first locked
						// ancestor found.
						var parentEntity = hitEntity.Parent;
						while(parentEntity != null && entity == this) {
							foreach(Entity e in mEntities) {
								if (parentEntity == e) {
									entity = hitEntity;
								}
							}
							parentEntity = parentEntity.Parent;
						}
					}
				}
			}

			mEntered = false;

			return entity;
		}
	}
}
