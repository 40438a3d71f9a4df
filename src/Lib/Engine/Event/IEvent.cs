using UnityEngine;

namespace Lib.Engine.Event
{
	/// <summary>
	/// A listener of pointer input that InputManager (and the entity Mode) drive: presses, moves, releases, actions from the key maps, and input locks.
	/// </summary>
	public interface IEvent
	{
		/// <summary>
		/// The action a release of the pointer produces.
		/// </summary>
		const int RELEASE_ACTION = (int)global::GameInputMap.ACTION_TYPE.Deactivate;

		bool OnEnter();

		bool OnLeave();

		bool OnResize();

		bool OnDelay();

		bool OnInputChanged(int action);

		bool OnLockRemoved();

		void OnLockedUpdate();

		void OnDown();

		void OnMove();

		void OnUp();

		void OnNGUIPress(Collider collider);

		void OnNGUIEnd();
	}
}
