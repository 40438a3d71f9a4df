/*
 * Tutorial combat dialog whose AI and select-all buttons act only when the context values enableAI
 * and enableSelectAll equal 1. Start registers the dialog with InputManager and attaches a bind
 * dispatch component on those two keys. The component calls OnBindUpdate, which refreshes both
 * flags. A button click reaches the CombatView only when its flag is set and the current view is
 * combat. The keyboard SelectAll action is routed to the select-all button's script click, so it
 * passes through the same path as a click. The remaining input callbacks do nothing.
 */
using Game.Entity;
using Game.UIControllers.Common;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers.NUX
{
		public sealed class TutorialCombatButtonsDialog : DialogController, IKeyboardEvent, IEvent
		{
				private const string ENABLE_AI_CONTEXT_STR = "enableAI";
				private const string ENABLE_SELECT_ALL_CONTEXT_STR = "enableSelectAll";
				private const string BIND_STR = "[enableAI][enableSelectAll]";
				
				private static Logger log = Log.GetLoggerForClass (typeof(TutorialCombatButtonsDialog));
				
				[SerializeField]
				private UIEventListener SelectAllButton;
				
				private ContextBindDispatchComponent mBindDispatch;
				
				private bool mCanTriggerAI;
				private bool mCanTriggerSelectAll;

		private void Start()
		{			
			// Unregistering first keeps the dialog from being registered twice if Start runs
			// again.
			Singleton<InputManager>.Inst.Unregister(this);
			Singleton<InputManager>.Inst.Register(this);
			
			// The component and its handler are set up only once, so OnBindUpdate is never
			// subscribed twice.
			if (mBindDispatch == null)
			{
				mBindDispatch = gameObject.GetOrCreateComponent<ContextBindDispatchComponent>();
				mBindDispatch.SetDynamicBind(true);
				mBindDispatch.OnBindUpdate += OnBindUpdate;
				mBindDispatch.SetBindString(BIND_STR);
			}
		}

		protected override void OnDestroy()
		{
			if (mBindDispatch != null)
			{
				mBindDispatch.OnBindUpdate -= OnBindUpdate;
				mBindDispatch = null;
			}
			// Unregistering stops InputManager from calling into a destroyed dialog.
			Singleton<InputManager>.Inst.Unregister(this);
			base.OnDestroy();
		}
				
				public void OnAIButtonClick()
				{
						log.Info("OnAIButtonClick. Can Trigger: ", mCanTriggerAI);
						if (mCanTriggerAI)
						{
								CombatView cView = Singleton<RootView>.Inst.CurrentView as CombatView;
								if (cView != null)
								{
										cView.ToggleAIMode (true);
								}
						}
				}
				
				public void OnSelectAllButtonClick()
				{
						log.Info("OnSelectAllButtonClick. Can Trigger: ", mCanTriggerSelectAll);
						if (mCanTriggerSelectAll)
						{
								CombatView cView = Singleton<RootView>.Inst.CurrentView as CombatView;
								if (cView != null)
								{
										cView.ToggleSelectAll();
								}
						}
				}

				private void OnBindUpdate (Context context)
				{
					// Both flags reset first, so a missing key or any value other than 1, such as
					// 0 or 2, leaves that button disabled.
					mCanTriggerAI = false;
					mCanTriggerSelectAll = false;
					int result;
					if (context.TryGetValue(ENABLE_AI_CONTEXT_STR, out result))
					{
							mCanTriggerAI = result == 1;
					}
					if (context.TryGetValue(ENABLE_SELECT_ALL_CONTEXT_STR, out result))
					{
							mCanTriggerSelectAll = result == 1;
					}
				}

				public bool OnInputChanged (int action)
				{
						// Returns true only when the select-all button has a script click to
						// invoke. Every other action returns false.
						if (action == (int)KeyboardInputAction.SelectAll && SelectAllButton != null && SelectAllButton.onScriptClick != null)
						{
								SelectAllButton.onScriptClick.Invoke( SelectAllButton.gameObject );
								return true;
						}
						return false;
				}

				/// <summary>
				/// The remaining IEvent and IKeyboardEvent members take no action and report false
				/// where a result is required.
				/// </summary>
				public bool OnResize ()
				{
						return false;
				}

				public bool OnDelay ()
				{
						return false;
				}

				public bool OnEnter ()
				{
						return false;
				}

				public bool OnLeave ()
				{
						return false;
				}

				public void OnLockedUpdate ()
				{
				}

				public bool OnLockRemoved ()
				{
						return false;
				}

				public void OnDown ()
				{
				}

				public void OnMove ()
				{
				}

				public void OnUp ()
				{
				}

				public void OnNGUIPress (Collider collider)
				{
				}

				public void OnNGUIEnd ()
				{
				}

				public bool OnKeyDown (KeyboardEvent k)
				{
						return false;
				}

				public bool OnKeyUp (KeyboardEvent k)
				{
						return false;
				}
		}
}
