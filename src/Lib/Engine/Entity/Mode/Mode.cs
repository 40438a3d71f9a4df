using System.Text;
using Lib.Engine.Event;
using Lib.Engine.Entity;
using UnityEngine;

namespace Lib.Engine.Entity.Mode
{
	/// <summary>
	/// Base input mode: every handler here does nothing, and the bool handlers return false except
	/// OnLockRemoved, which returns true. Subclasses override only the events they handle.
	/// </summary>
	public class Mode : IKeyboardEvent, IEvent, ISchedule
	{
		public EntityManager Owner;

		// Hardware definitions
		// - The entity that handles the mouse / current input source
		protected Entity mInputDownTarget = null;
		protected Entity mInputCurrentTarget = null;

		public Mode(EntityManager owner)
		{
			Owner = owner;
		}
		
		/// <summary>
		/// Static, so one builder is shared by every Mode instance. Its contents carry over between
		/// uses unless cleared first.
		/// </summary>
		protected static StringBuilder sb = new StringBuilder();

		public Entity InputDownTarget { get { return mInputDownTarget; } }
		public Entity InputCurrentTarget { get { return mInputCurrentTarget; } }

		public virtual void Init()
		{
		}
		
		public virtual bool OnUpdate(float deltaTime)
		{
			return false;
		}
		
		public virtual void OnDone() {
		}

		public virtual void OnNGUIPress(Collider collider)
		{}
		
		public virtual void OnNGUIEnd()
		{}
		
		public virtual bool OnResize() {
			return false;
		}
		
		public virtual bool OnDelay() {
			return false;
		}
		
		public virtual bool OnEnter() {
			return false;
		}
		
		public virtual bool OnLeave() {
			return false;
		}
		
		public virtual bool OnKeyDown(KeyboardEvent k) {
			return false;
		}
		
		public virtual bool OnKeyUp(KeyboardEvent k) {
			return false;
		}
		
		public virtual bool OnInputChanged(int action) {
			return false;
		}
		
		/// <summary>
		/// Defaults to true, unlike every other bool handler in this class.
		/// </summary>
		public virtual bool OnLockRemoved() {
			return true;
		}
		
		public virtual void OnLockedUpdate() {
		}
		
		public virtual void OnDown() {
			// Called before any view look up.  So you can make changes to the world,
			// such as locking the Input down to a certain visual
		}
		
		public virtual void OnMove() {
			// Called before any view look up.  So you can make changes to the world,
			// such as locking the Input down to a certain visual
		}
		
		public virtual void OnUp() {
			// Called before any view look up.  So you can make changes to the world,
			// such as locking the Input down to a certain visual
		}
		
		/// <summary>
		/// Gets the debug info.
		/// </summary>
		/// <returns>The debug info.</returns>
		public virtual string GetDebugInfo() {
			return string.Empty;
		}
	}
}
