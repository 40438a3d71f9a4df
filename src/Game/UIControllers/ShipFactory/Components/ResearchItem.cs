/*
 * Lets the player research a tech item at the research lab whose tech type matches the item.
 * GetResLabs gathers the base's research modules, subscribes to their state and completion events,
 * and writes a "labAvailable" flag into each lab's context. Init reads the item's context and its
 * "buildqueues.research_<techType>" queue to choose between the researching view and the cost
 * view, and SetCurentLab records which lab to use. The click handlers send build, purchase,
 * speed-up or cancel requests for that lab and raise the static OnResearchStarted and
 * OnResearchComplete events that other panels listen to. When the parent dialog is editing a lab
 * of the same tech type, start and get-resources first ask for confirmation in a popup.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;


using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Combat;
using Game.Data;
using Game.Entity;
using Game.Entity.Combat;
using Game.UIControllers.ManageModuleDialog;
using Game.Utils;

namespace Game.UIControllers.ShipFactory.Components
{
	public class ResearchItem : MonoBehaviour
	{
		public delegate void ResearchComplete();

		public delegate void ResearchStarted();

		private const string mLabAvailContext = "labAvailable";

		/// <summary>
		/// Shown while the tech's research queue is active; Init points it at the building instance
		/// that is doing the research.
		/// </summary>
		public ContextPathComponent mResearchingContextPath;

		/// <summary>
		/// Shown when no research is queued; Init points it at the item's ".cost" subcontext.
		/// </summary>
		public ContextPathComponent mResearchContextPath;

		/// <summary>
		/// Init's SetCurentLab points this at the matched lab's full context, prefixed with "/".
		/// </summary>
		public ContextPathComponent mLabBusyDetection;

		/// <summary>
		/// Optional. When set, GetResLabs also records the tech type of a research
		/// EditModuleController in mModuleType, which turns on the confirmation flow in the click
		/// handlers.
		/// </summary>
		public ManageModuleV2Controller mParentManageModuleDialog;

		/// <summary>
		/// Index into mResLabs of the lab matching the item's tech type. SetCurentLab sets it to -1
		/// when no lab matches, and the click handlers then do nothing.
		/// </summary>
		protected int mResearchLab;

		/// <summary>
		/// These events are static, so every subscriber hears them from any ResearchItem instance.
		/// Subscribers must remove their handlers when they are destroyed.
		/// </summary>
		public static event ResearchStarted OnResearchStarted;

		public static event ResearchComplete OnResearchComplete;

		/// <summary>
		/// Stays empty unless a parent dialog is set and a research edit module exists. While it is
		/// empty, no confirmation popup is ever shown.
		/// </summary>
		private string mModuleType = string.Empty;

		/// <summary>
		/// The item's "type" value, which is sent as the thing to build or buy in the BaseComms
		/// calls.
		/// </summary>
		private string mType;

		/// <summary>
		/// A null value means the labs have not been gathered yet. Start, Init and SetCurentLab
		/// each call GetResLabs lazily, so whichever runs first builds the list, and it is built
		/// only once.
		/// </summary>
		protected List<ModuleController> mResLabs;

		protected string mItemContext;

		private void Start()
		{
			if (mResLabs == null)
			{
				GetResLabs();
			}
		}

		/// <summary>
		/// Unhooks this item from every gathered lab, skipping null entries, so that labs which
		/// outlive the item do not call back into it.
		/// </summary>
		protected virtual void OnDestroy()
		{
			if (mResLabs != null)
			{
				foreach (ModuleController lab in mResLabs)
				{
					if (lab != null)
					{
						lab.OnContextMenuStateChange -= OnLabStateChange;
						lab.OnResearchComplete -= HandleOnResearchComplete;
					}
				}
			}
		}

		public void GetResLabs()
		{
			if (mResLabs == null)
			{
				mResLabs = new List<ModuleController>();
				List<ModuleController> modules = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<ModuleController>();
				foreach (ModuleController item in modules)
				{
					Context context = Context.Root.Get(item.FullContextStr);
					string category;
					// Edit controllers are kept out of the lab list even when their category is
					// "research". Only real labs can be built at or flagged.
					if (context.TryGetValue("type.category", out category) && !string.IsNullOrEmpty(category) && category == "research" && !(item is EditModuleController))
					{
						mResLabs.Add(item);
						item.OnContextMenuStateChange += OnLabStateChange;
						item.OnResearchComplete += HandleOnResearchComplete;
					}
					else if (mParentManageModuleDialog != null && !string.IsNullOrEmpty(category) && category == "research" && item is EditModuleController)
					{
						item.CurrentContext.TryGetValue("type.techType", out mModuleType);
					}
				}
				// Sets each lab's availability flag right away, rather than waiting for the first
				// state change event.
				OnLabStateChange();
			}
		}

		/// <summary>
		/// Ignores the lab id and passes every lab's completion on to the static event.
		/// </summary>
		private void HandleOnResearchComplete(string id)
		{
			if (ResearchItem.OnResearchComplete != null)
			{
				ResearchItem.OnResearchComplete();
			}
		}

		/// <summary>
		/// Example: a path with type "T" and techType "w" reads the queue "buildqueues.research_w".
		/// If that queue's type is not "none" and its buildingId is "b1", the researching view gets
		/// the path "/instances.base.b1". Otherwise the cost view gets the path
		/// "&lt;path&gt;.cost".
		/// </summary>
		public virtual void Init(string path)
		{
			Context itemContext = Context.Root.Get(path);
			mItemContext = path;
			if (mResLabs == null)
			{
				GetResLabs();
			}
			string techType;
			// Both type and techType must be non-empty. If either is missing, no lab is chosen and
			// neither view is switched.
			if (itemContext.TryGetValue("type", out mType) && !string.IsNullOrEmpty(mType) && itemContext.TryGetValue("techType", out techType) && !string.IsNullOrEmpty(techType))
			{
				Context queueContext = Context.Root.Get("buildqueues.research_" + techType);
				string queueType;
				// A queue without a "type" value is treated the same as "none", so the cost view
				// is shown.
				if (queueContext.TryGetValue("type", out queueType) && queueType != "none")
				{
					string buildingId;
					// When the queue is active but has no buildingId, nothing is set and both
					// views keep their current state.
					if (queueContext.TryGetValue("buildingId", out buildingId) && !string.IsNullOrEmpty(buildingId))
					{
						mResearchingContextPath.Path = "/instances.base." + buildingId;
						SetCurentLab(techType);
						SetResearch(isResearching: true);
					}
				}
				else
				{
					SetCurentLab(techType);
					mResearchContextPath.Path = path + ".cost";
					SetResearch(isResearching: false);
				}
			}
		}

		/// <summary>
		/// Exactly one of the two views is active after this call.
		/// </summary>
		protected virtual void SetResearch(bool isResearching)
		{
			mResearchContextPath.gameObject.SetActive(!isResearching);
			mResearchingContextPath.gameObject.SetActive(isResearching);
		}

		/// <summary>
		/// This method expects mResLabs to be built. Availability is 1 only for a powered lab that
		/// is either in the "research" state, or "idle" with a non-empty tech type. An unpowered
		/// lab, and any other state, gets 0.
		/// </summary>
		public void OnLabStateChange()
		{
			foreach (ModuleController mResLab in mResLabs)
			{
				// A missing "powered" value leaves `powered` at 0, so the lab counts as
				// unavailable.
				mResLab.CurrentContext.TryGetValue("powered", out int powered);
				if (powered == 1)
				{
					string currentStateTag = mResLab.GetCurrentStateTag();
					if (currentStateTag == "idle")
					{
						string techType;
						mResLab.CurrentContext.TryGetValue("type.techType", out techType);
						if (!string.IsNullOrEmpty(techType))
						{
							mResLab.CurrentContext["labAvailable"] = 1;
						}
						else
						{
							mResLab.CurrentContext["labAvailable"] = 0;
						}
					}
					else if (currentStateTag == "research")
					{
						mResLab.CurrentContext["labAvailable"] = 1;
					}
					else
					{
						mResLab.CurrentContext["labAvailable"] = 0;
					}
				}
				else
				{
					mResLab.CurrentContext["labAvailable"] = 0;
				}
			}
		}

		/// <summary>
		/// The loop does not stop at the first match, so if two labs share the tech type, the later
		/// one in mResLabs wins. The busy-detection path follows that same lab.
		/// </summary>
		private void SetCurentLab(string techType)
		{
			mResearchLab = -1;
			if (mResLabs == null)
			{
				GetResLabs();
			}
			for (int i = 0; i < mResLabs.Count; i++)
			{
				mResLabs[i].CurrentContext.TryGetValue("type.techType", out string labTechType);
				if (!string.IsNullOrEmpty(labTechType) && labTechType == techType)
				{
					mResearchLab = i;
					mLabBusyDetection.Path = "/" + mResLabs[i].FullContextStr;
				}
			}
		}

		/// <summary>
		/// If an edit module of the same tech type is open, this method only shows a popup and
		/// leaves the build to EditingLabPopupConfirmationClick. Otherwise it starts a non-instant
		/// build at once and raises OnResearchStarted.
		/// </summary>
		public void OnResearchClicked()
		{
			if (mResearchLab == -1)
			{
				return;
			}
			if (!string.IsNullOrEmpty(mModuleType))
			{
				mResLabs[mResearchLab].CurrentContext.TryGetValue("type.techType", out string labTechType);
				if (!string.IsNullOrEmpty(labTechType) && mModuleType == labTechType)
				{
					string message = Context.Root.Process("[/s.unity_manage_research_module_research_alert]");
					GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2]
					{
						new GenericPopupDialogController.ButtonSetup
						{
							buttonType = GenericPopupDialogController.ButtonType.Gold,
							label = "[/s.ok:U]",
							id = "ok",
							contextpath = string.Empty
						},
						new GenericPopupDialogController.ButtonSetup
						{
							buttonType = GenericPopupDialogController.ButtonType.GenBlue,
							label = "[/s.contextbutton_cancel:U]",
							id = "cancel",
							contextpath = string.Empty
						}
					};
					// The callback receives the clicked object; the handler compares that object's
					// name with "ok".
					Singleton<RootView>.Inst.AddPopupDialog("START_INLAB_RESEARCH", "[/s.common_unity_button_startresearch]", message, buttons, Call<GameObject>.Make(EditingLabPopupConfirmationClick), dismissable: true, forceInteractableInTutorial: false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
					return;
				}
			}
			Singleton<RootView>.Inst.BaseComms.BuildVia(mResLabs[mResearchLab].Id, mType, instant: false);
			if (ResearchItem.OnResearchStarted != null)
			{
				ResearchItem.OnResearchStarted();
			}
		}

		/// <summary>
		/// Any answer other than "ok", including dismissing the popup, does nothing. On "ok" the
		/// edit module is removed before the build request is sent, and the dialog closes.
		/// OnResearchStarted is not raised on this path.
		/// </summary>
		public void EditingLabPopupConfirmationClick(GameObject g)
		{
			string name = g.name;
			if (name == "ok" && mParentManageModuleDialog != null)
			{
				mParentManageModuleDialog.DeleteModuleController();
				Singleton<RootView>.Inst.BaseComms.BuildVia(mResLabs[mResearchLab].Id, mType, instant: false);
				mParentManageModuleDialog.Close();
			}
		}

		/// <summary>
		/// mParentManageModuleDialog is not null-checked here. This popup is only shown when
		/// mModuleType is non-empty, and GetResLabs sets mModuleType only when a parent dialog is
		/// present.
		/// </summary>
		public void EditingLabPopupgetResConfirmationClick(GameObject g)
		{
			string name = g.name;
			if (name == "ok")
			{
				mParentManageModuleDialog.DeleteModuleController();
				Singleton<RootView>.Inst.BaseComms.PurchaseResourcesForResearch(mResLabs[mResearchLab].Id, mType);
				mParentManageModuleDialog.Close();
			}
		}

		/// <summary>
		/// The instant path has no popup. When an edit module of the same tech type is open, it is
		/// removed, the instant build is sent, and the lab's EditModule is called. Both events fire
		/// straight away on either path, since the research finishes instantly.
		/// </summary>
		public virtual void OnResearchInstantClicked()
		{
			if (mResearchLab == -1)
			{
				return;
			}
			if (!string.IsNullOrEmpty(mModuleType))
			{
				mResLabs[mResearchLab].CurrentContext.TryGetValue("type.techType", out string labTechType);
				if (!string.IsNullOrEmpty(labTechType) && mModuleType == labTechType)
				{
					mParentManageModuleDialog.DeleteModuleController();
					Singleton<RootView>.Inst.BaseComms.BuildVia(mResLabs[mResearchLab].Id, mType, instant: true);
					mResLabs[mResearchLab].EditModule();
					if (ResearchItem.OnResearchStarted != null)
					{
						ResearchItem.OnResearchStarted();
					}
					if (ResearchItem.OnResearchComplete != null)
					{
						ResearchItem.OnResearchComplete();
					}
					return;
				}
			}
			Singleton<RootView>.Inst.BaseComms.BuildVia(mResLabs[mResearchLab].Id, mType, instant: true);
			if (ResearchItem.OnResearchStarted != null)
			{
				ResearchItem.OnResearchStarted();
			}
			if (ResearchItem.OnResearchComplete != null)
			{
				ResearchItem.OnResearchComplete();
			}
		}

		/// <summary>
		/// Buys the missing resources for research, through a popup when the same tech type is
		/// being edited. Only OnResearchStarted is raised here.
		/// </summary>
		public void OnGetResourcesResearchClicked()
		{
			if (mResearchLab == -1)
			{
				return;
			}
			if (!string.IsNullOrEmpty(mModuleType))
			{
				mResLabs[mResearchLab].CurrentContext.TryGetValue("type.techType", out string labTechType);
				if (!string.IsNullOrEmpty(labTechType) && mModuleType == labTechType)
				{
					string message = Context.Root.Process("[/s.unity_manage_research_module_research_alert]");
					GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[2]
					{
						new GenericPopupDialogController.ButtonSetup
						{
							buttonType = GenericPopupDialogController.ButtonType.Gold,
							label = "[/s.ok:U]",
							id = "ok",
							contextpath = string.Empty
						},
						new GenericPopupDialogController.ButtonSetup
						{
							buttonType = GenericPopupDialogController.ButtonType.GenBlue,
							label = "[/s.contextbutton_cancel:U]",
							id = "cancel",
							contextpath = string.Empty
						}
					};
					Singleton<RootView>.Inst.AddPopupDialog("START_INLAB_RESEARCH", "[/s.common_unity_button_startresearch]", message, buttons, Call<GameObject>.Make(EditingLabPopupgetResConfirmationClick), dismissable: true, forceInteractableInTutorial: false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
					return;
				}
			}
			Singleton<RootView>.Inst.BaseComms.PurchaseResourcesForResearch(mResLabs[mResearchLab].Id, mType);
			if (ResearchItem.OnResearchStarted != null)
			{
				ResearchItem.OnResearchStarted();
			}
		}

		/// <summary>
		/// Speeds up whatever process the lab is in, passing its current state tag, and then
		/// reports completion at once.
		/// </summary>
		public void OnAccelCurProcessClicked()
		{
			if (mResearchLab != -1)
			{
				Singleton<RootView>.Inst.BaseComms.AccelProcess(mResLabs[mResearchLab].Id, mResLabs[mResearchLab].GetCurrentStateTag());
				if (ResearchItem.OnResearchComplete != null)
				{
					ResearchItem.OnResearchComplete();
				}
			}
		}

		/// <summary>
		/// Cancellation is handed to RootView with the lab and its current state tag. No
		/// ResearchItem event is raised.
		/// </summary>
		public void OnCancelCurProcessClicked()
		{
			if (mResearchLab != -1)
			{
				Singleton<RootView>.Inst.OnCancelProcess(mResLabs[mResearchLab], mResLabs[mResearchLab].GetCurrentStateTag());
			}
		}
	}
}
