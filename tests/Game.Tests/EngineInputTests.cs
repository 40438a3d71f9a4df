/*
 * Tests how InputManager turns simulated mouse input into calls on registered IEvent listeners,
 * one FrameLoop frame at a time. The constructor rebuilds the input map and the InputManager
 * singleton, adds an InputDriver whose Update calls InputManager.Update, and runs one frame with
 * the mouse at 200,300 before any test presses. Each test then presses and releases the left
 * button through InputSimulator, runs frames, and checks the names each Listener logged.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.Event;
using UnityEngine;
using Xunit;
using Action = GameInputMap.ACTION_TYPE;

namespace Game.Tests
{
	[Collection("Engine")]
	public class EngineInputTests : IDisposable
	{
		// Calls InputManager.Update each frame, as Game.Update does.
		private class InputDriver : MonoBehaviour
		{
			void Update()
			{
				InputManager.Inst.Update();
			}
		}

		private class Listener : IEvent
		{
			public List<string> Log = new List<string>();
			/// <summary>
			/// OnInputChanged returns true only for the action equal to Consumes; minus one cast to
			/// the action type is the starting value, and tests set it to take one action.
			/// </summary>
			public Action Consumes = (Action)(-1);

			public bool OnInputChanged(int action)
			{
				// The enum name is logged, so the assertions compare names such as "Activate".
				Log.Add(((Action)action).ToString());
				return action == (int)Consumes;
			}

			public void OnDown() { Log.Add("down"); }
			public void OnMove() { Log.Add("move"); }
			public void OnUp() { Log.Add("up"); }
			public bool OnLockRemoved() { Log.Add("unlocked"); return true; }
			public void OnLockedUpdate() { }
			public void OnNGUIPress(Collider collider) { }
			public void OnNGUIEnd() { }
			public bool OnEnter() { return false; }
			public bool OnLeave() { return false; }
			public bool OnResize() { return false; }
			public bool OnDelay() { return false; }
		}

		public EngineInputTests()
		{
			FrameLoop.Reset();
			GameInputMap.Init();
			Singleton<InputManager>.RecreateSingleton();
			InputManager.Inst.Init();
			// The driver sits on a GameObject so that each FrameLoop.RunFrame reaches its Update,
			// and with it InputManager.Update.
			new GameObject("Game").AddComponent<InputDriver>();
			InputSimulator.SetMousePosition(new Vector3(200, 300, 0));
			FrameLoop.RunFrame(0.1f);
		}

		public void Dispose()
		{
			FrameLoop.Reset();
		}

		// A single click, apart from any earlier one (no double click).
		private static void Click()
		{
			// The 0.5 s frame puts time between this press and any earlier click; two frames
			// follow the release, as in the first test, before release actions are checked.
			FrameLoop.RunFrame(0.5f);
			InputSimulator.PressMouseButton(0);
			FrameLoop.RunFrame(0.1f);
			InputSimulator.ReleaseMouseButton(0);
			FrameLoop.RunFrame(0.1f);
			FrameLoop.RunFrame(0.1f);
		}

		// A touch (the mouse's left button) reaches the listeners as OnDown and the press action of the tablet's scheme
		// (Activate), the release as OnUp and the release actions (select, TBar select...), each once.
		[Fact]
		public void MousePressAndReleaseBecomeTheListenersEvents()
		{
			Listener listener = new Listener();
			InputManager.Inst.Register(listener);

			InputSimulator.PressMouseButton(0);
			FrameLoop.RunFrame(0.1f);
			Assert.Equal("down", listener.Log[0]);
			Assert.Contains("Activate", listener.Log);
			Assert.DoesNotContain("TBarSelectItem", listener.Log);
			Assert.DoesNotContain("up", listener.Log);
			Assert.DoesNotContain("SelectShipIndividual", listener.Log);

			listener.Log.Clear();
			InputSimulator.ReleaseMouseButton(0);
			FrameLoop.RunFrame(0.1f);
			FrameLoop.RunFrame(0.1f);
			Assert.Equal("up", listener.Log[0]);
			Assert.Contains("SelectShipIndividual", listener.Log);
			Assert.Contains("TBarSelectItem", listener.Log);
			Assert.DoesNotContain("Activate", listener.Log);
			Assert.DoesNotContain("down", listener.Log);

			listener.Log.Clear();
			// A further frame with no input logs nothing, so each event came once.
			FrameLoop.RunFrame(0.1f);
			Assert.Empty(listener.Log);
		}

		// The first listener that takes an action ends its delivery; a locked listener (LockInputToEntity, a drag) gets
		// the input alone until it unlocks.
		[Fact]
		public void ATakenActionStopsAndALockedListenerGetsTheInputAlone()
		{
			Listener first = new Listener();
			Listener second = new Listener();
			first.Consumes = Action.SelectShipIndividual;
			InputManager.Inst.Register(first);
			InputManager.Inst.Register(second);

			Click();
			// Once first takes SelectShipIndividual it gets no later release action, and second
			// never sees that one; OnUp still reaches both.
			Assert.Contains("SelectShipIndividual", first.Log);
			Assert.DoesNotContain("TBarSelectItem", first.Log);
			Assert.DoesNotContain("SelectShipIndividual", second.Log);
			Assert.Contains("up", second.Log);

			Listener dragged = new Listener();
			// The dragged listener is never registered, yet while locked it gets every action.
			Assert.True(InputManager.Inst.SetLocked(dragged));
			first.Log.Clear();
			second.Log.Clear();
			// With nothing taken by first, only the lock explains why first and second stay
			// silent.
			first.Consumes = (Action)(-1);
			Click();
			Assert.Contains("Activate", dragged.Log);
			Assert.Contains("SelectShipIndividual", dragged.Log);
			Assert.DoesNotContain("Activate", first.Log);
			Assert.DoesNotContain("SelectShipIndividual", second.Log);

			InputManager.Inst.UnlockMe(dragged);
			Assert.Contains("unlocked", dragged.Log);
			Assert.Null(InputManager.Inst.LockedEvent);
		}
	}
}
