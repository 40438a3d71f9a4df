/*
 * Runs the dialog where the player enters a new name. Awake fills the input with the current
 * display name and hooks the profanity filter's per-character check to it, so rejected characters
 * are refused while the player types. The dialog starts fully transparent. Update waits two
 * frames, then enables the fade-in tween and leaves only the name section showing. On accept, a
 * name that passes the filter is sent through BaseComms and the dialog closes. A name that fails
 * swaps in the error section, and OnErrorAccept swaps the name section back.
 */
using Game.Entity;
using Game.UIControllers.Common;
using Game.Utils;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine;

namespace Game.UIControllers.NUX
{
		public sealed class NameChangeDialogController : DialogController
		{
				[SerializeField]
				private UIInput NameLabel;

				[SerializeField]
				private GameObject InteractGlow;

				[SerializeField]
				private GameObject NameChangeSection;

				[SerializeField]
				private GameObject ErrorSection;

				[SerializeField]
				private UIWidget RootWidget;

				[SerializeField]
				private TweenAlpha VisibleTweener;

				/// <summary>
				/// Frames to wait before revealing. The decrement comes first, so with 2 the first
				/// Update leaves 1 and the second reaches 0 and fires.
				/// </summary>
				private int  mVisibleCountdown = 2;

				#region MonoBehaviour Functions

				protected override void Awake()
				{
					base.Awake();

					// initialize the name label
					NameLabel.value = Singleton<RootView>.Inst.BaseControl.PlayerInfo.PlayerNameForDisplay;

					RegisterToEvents();

					RootWidget.alpha = 0.0f;
					VisibleTweener.enabled = false;
					
					// ugly, but needed to get bounds properly sized with core container
					ErrorSection.SetActive(true);
					NameChangeSection.SetActive(true);
				}

				private void RegisterToEvents()
				{
					// Removing the handlers first means a repeated call never attaches the same
					// handler twice.
					UnregisterFromEvents();

					NameLabel.OnSelected += OnNameLabelSelected;
					NameLabel.onValidate += Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;
				}

				private void UnregisterFromEvents()
				{
					NameLabel.OnSelected -= OnNameLabelSelected;
					NameLabel.onValidate -= Singleton<ProfanityFilter>.Inst.ValidatePlayerNameCharacter;
				}

				protected override void OnDestroy()
				{
						base.OnDestroy();
						UnregisterFromEvents();
				}

				private void Update()
				{
					if (--mVisibleCountdown <= 0)
					{
						VisibleTweener.enabled = true;
						
						// ugly but needed to get correct bounds from core container
						ErrorSection.SetActive(true);
						NameChangeSection.SetActive(true);
						
						ShowError(false);
						
						// Disabling the component stops Update, so the reveal runs only once.
						enabled = false;
					}
				}

				private void ShowError(bool show)
				{
						NameChangeSection.SetActive(!show);
						ErrorSection.SetActive(show);
				}

				public void OnNameChangeAccept()
				{
						// Only the whole name is checked here; single characters were already
						// checked as they were typed.
						if (Singleton<ProfanityFilter>.Inst.IsAcceptableBaseName(NameLabel.value))
						{
								Singleton<RootView>.Inst.BaseComms.ChangePlayerName(NameLabel.value);
								Close();
						}
						else
						{
								ShowError(true);
						}
				}

				private void OnNameLabelSelected()
				{
					if(InteractGlow != null)
					{
						InteractGlow.SetActive(false);
					}
				}

				public void OnErrorAccept()
				{
						ShowError(false);
				}

				#endregion
		}

}
