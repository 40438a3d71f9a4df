/*
 * Loads every script trigger from the root scriptTriggers configuration at Init and builds three
 * lookups from it: dialog tags that fire a trigger when the UIManager loads them, context-menu
 * click rules, and breadcrumb rules grouped by button name. Each trigger also gets an entry under
 * this controller's triggers context whose state starts as COMPLETE. Trigger and Cancel send
 * requests through base comms only when that state allows, and a completion event sets the state
 * back to COMPLETE before raising OnScriptTriggerComplete. The breadcrumb queries return a trigger
 * key only while that trigger is pending.
 */
using System;
using System.Collections.Generic;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using System.Linq;
using Game.Entity;
using Game.UIControllers.ContextMenu;

namespace Game.Controllers.Base
{
	public class ScriptTriggerController : BaseObjectController
	{
		/// <summary>
		/// Invoked when a script trigger has completed
		/// </summary>
		public event Action<string> OnScriptTriggerComplete;
		
		private const string SCRIPT_TRIGGER_COMPLETE = "stc";
		private const string ACTIVE_SCRIPT_ID_CONTEXT = "activeId";
		
		/// <summary>
		/// Holds one child context per trigger key; its state entry gates Trigger, Cancel and the
		/// breadcrumb queries.
		/// </summary>
		private Context mTriggerContext;
		
		/// <summary>
		/// Tag to script trigger dictionary containing all trigger keys that are auto triggered when the UIManager 
		/// loads specific dialogs
		/// </summary>
		private Dictionary<string, string> mUIManagerEvents;
		
		/// <summary>
		/// One breadcrumb rule for a button name; it matches a module by category or by type,
		/// subject to the two flags.
		/// </summary>
		private struct ContextMenuBreadcrumb
		{
			internal string ModuleCategory;
			internal string[] RequiredControllerTypes;
			internal string TriggerKey;
			internal bool ShowOnModule;
			internal bool ContextMenuIconIgnoresModuleRestriction;
		}
		/// <summary>
		/// Button name to its breadcrumb rules, kept in the order the triggers were read.
		/// </summary>
		private Dictionary<string, ContextMenuBreadcrumb[]> mContextMenuButtonBreadcrumbs;
		
		/// <summary>
		/// One context-menu click rule; an empty tag or an empty type list means no restriction on
		/// that field.
		/// </summary>
		private struct ContextMenuButtonEvent
		{
			internal ContextMenuController.ContextButton ButtonType;
			internal string RequiredControllerTag;
			internal string[] RequiredControllerTypes;
			internal string TriggerKey;
		}
		/// <summary>
		/// Scanned in order by OnContextMenuClick; the first matching rule is the only one
		/// triggered.
		/// </summary>
		private ContextMenuButtonEvent[] mContextMenuEvents;
		
		public Context TriggerContext { get { return mTriggerContext; } }
		
		public string ActiveTrigger
		{
			get {
            	// Reports empty rather than throwing when disposed or before Init has created the
            	// context.
            	if(CurrentContext == null || IsDisposed)
            	{
            		return string.Empty;
            	}
            	string id;
            	if(!CurrentContext.TryGetValue(ACTIVE_SCRIPT_ID_CONTEXT, out id) || string.IsNullOrEmpty(id))
            	{
            		return string.Empty;
            	}
            	return id;
            }
		}
		
		public bool IsTriggerRunning
		{
			get { return !string.IsNullOrEmpty(ActiveTrigger); }
		}
		
		public override void Init( BaseController controller, string context, bool isPlacement )
		{
			base.Init( controller, context, isPlacement );
			// Cleared at Init so IsTriggerRunning reads false until an active id is set.
			CurrentContext[ACTIVE_SCRIPT_ID_CONTEXT] = string.Empty;
			List<ContextMenuButtonEvent> contextMenuBtnEvents = new List<ContextMenuButtonEvent>();
			Dictionary<string, List<ContextMenuBreadcrumb>> breadcrumbBtnTriggers = new Dictionary<string, List<ContextMenuBreadcrumb>>();
			mUIManagerEvents = new Dictionary<string, string>();
			Context scriptTriggers = Context.Root.Get("scriptTriggers");
			mTriggerContext = CurrentContext.Get("triggers");
			foreach(string key in scriptTriggers.Keys)
			{
				Context trigger = scriptTriggers.Get(key);
				
				string uiDialogLoadTrigger;
				if(trigger.TryGetValue("triggerOnUIManagerLoad", out uiDialogLoadTrigger))
				{
					// Several triggers naming the same tag overwrite each other, so only the last
					// one read is kept for that tag.
					mUIManagerEvents[uiDialogLoadTrigger] = key;
				}
				
				// Declared per trigger and reused below, so breadcrumbs inherit the context-menu
				// type list, or null when the trigger has no contextMenuControllerTypes.
				string[] requiredModuleTypes = null;
				string contextTriggerType;
				// Enum.IsDefined is checked first because Enum.Parse throws on a name the enum
				// does not define; unknown button names are skipped.
				if(trigger.TryGetValue("triggerOnContextMenuClick", out contextTriggerType) && Enum.IsDefined(typeof(ContextMenuController.ContextButton), contextTriggerType))
				{
					ContextMenuController.ContextButton ctxBtnType = (ContextMenuController.ContextButton)Enum.Parse(typeof(ContextMenuController.ContextButton), contextTriggerType);
					string requiredControllerTag;
					if(!trigger.TryGetValue("contextMenuControllerTag", out requiredControllerTag))
					{
						requiredControllerTag = null;
					}
					string ctxBtnRequiredTypes;
					if(trigger.TryGetValue("contextMenuControllerTypes", out ctxBtnRequiredTypes) && !string.IsNullOrEmpty(ctxBtnRequiredTypes))
					{
						// A value such as "a,b" yields the type list ["a","b"].
						requiredModuleTypes = ctxBtnRequiredTypes.Split( ',' );
					}
					contextMenuBtnEvents.Add(new ContextMenuButtonEvent() 
					{
						ButtonType = ctxBtnType,
						RequiredControllerTag = requiredControllerTag,
						RequiredControllerTypes = requiredModuleTypes,
						TriggerKey = key
					});
				}

				string breadcrumbModuleCategory; 
				if(!trigger.TryGetValue("breadcrumbModuleCategory", out breadcrumbModuleCategory) || string.IsNullOrEmpty(breadcrumbModuleCategory))
				{
					// An empty category is normalised to null, so GetScriptCode's category test
					// cannot match on it.
					breadcrumbModuleCategory = null;
				}

				string breadcrumbBtns; int breadcrumbBtnShowOnModule;
				// A breadcrumb needs both a button list and showBreadcrumbOnModule; any nonzero
				// showBreadcrumbOnModule value sets ShowOnModule.
				if(trigger.TryGetValue("breadcrumbContextMenuButton", out breadcrumbBtns) && !string.IsNullOrEmpty(breadcrumbBtns)
					&& trigger.TryGetValue("showBreadcrumbOnModule", out breadcrumbBtnShowOnModule))
				{
					int contextMenuBreadcrumbIgnoresModuleRestriction;
					if(!trigger.TryGetValue("contextMenuIconIgnoresModuleRestriction", out contextMenuBreadcrumbIgnoresModuleRestriction))
					{
						contextMenuBreadcrumbIgnoresModuleRestriction = 0;
					}
					// Names are trimmed and blanks dropped: " move, ,info" registers this trigger
					// under "move" and "info" separately.
					string[] btns = breadcrumbBtns.Split(',');
					foreach(string btn in btns)
					{
						string trimmedBtn = btn.Trim();
						if(trimmedBtn.Length > 0)
						{
							List<ContextMenuBreadcrumb> breadcrumbs;
							if(!breadcrumbBtnTriggers.TryGetValue(trimmedBtn, out breadcrumbs))
							{
								breadcrumbs = new List<ContextMenuBreadcrumb>();
								breadcrumbBtnTriggers.Add(trimmedBtn, breadcrumbs);
							}
							breadcrumbs.Add(new ContextMenuBreadcrumb() 
							{
								ModuleCategory = breadcrumbModuleCategory,
								RequiredControllerTypes = requiredModuleTypes,
								TriggerKey = key,
								ShowOnModule = breadcrumbBtnShowOnModule != 0,
								ContextMenuIconIgnoresModuleRestriction = contextMenuBreadcrumbIgnoresModuleRestriction != 0
							});
						}
					}
				}
				
				Context triggerCtx = mTriggerContext.Get(key);
				// Links the entry to its configuration: key "a" yields ">/scriptTriggers.a".
				triggerCtx["type"] = StringUtil.EmptyStringBuilder.Append(">/scriptTriggers.").Append(key).ToString();
				triggerCtx["code"] = key;
				// Starting as COMPLETE means Trigger ignores the key until its state entry is
				// changed to another value.
				triggerCtx["state"] = (int)ScriptTriggers.STATE.COMPLETE;
				triggerCtx["animate"] = 0;
			}
			// The lists are frozen into arrays, sized to the number of distinct button names.
			mContextMenuButtonBreadcrumbs = new Dictionary<string, ContextMenuBreadcrumb[]>(breadcrumbBtnTriggers.Count);
			foreach(KeyValuePair<string, List<ContextMenuBreadcrumb>> btnName in breadcrumbBtnTriggers)
			{
				mContextMenuButtonBreadcrumbs.Add(btnName.Key, btnName.Value.ToArray());
			}
			mContextMenuEvents = contextMenuBtnEvents.ToArray();
			// Subscribes to dialog loads only after mUIManagerEvents is filled, so OnUIManagerLoad
			// has its lookup ready.
			RegisterToEvents();
		}
		
		public override void Dispose ()
		{
			base.Dispose ();
			// After this OnUIManagerLoad finds a null lookup and does nothing.
			mUIManagerEvents = null;
			mTriggerContext = null;
			ClearEvents();
		}
		
		private void RegisterToEvents()
		{
			// Removing first means a repeated Init still leaves a single subscription.
			ClearEvents ();
			Singleton<UIManager>.Inst.OnDialogTagLoaded += OnUIManagerLoad;
		}
		
		private void ClearEvents()
		{
			Singleton<UIManager>.Inst.OnDialogTagLoaded -= OnUIManagerLoad;
		}
		
		public void OnUIManagerLoad( string tag )
		{
			string key;
			// Tags with no configured trigger are ignored; Trigger still applies its own state
			// checks.
			if(mUIManagerEvents != null && mUIManagerEvents.TryGetValue(tag, out key) && !string.IsNullOrEmpty(key))
			{
				Trigger( key );
			}
		}
		
		public override bool DispatchEvent (string[] tokens)
		{
			switch(tokens[2])
			{
			case SCRIPT_TRIGGER_COMPLETE:
				// tokens[3] is the trigger key; its state is set to COMPLETE before the event is
				// raised, so handlers already see the finished state.
				string key = tokens[3];
				mTriggerContext[key + ".state"] = (int)ScriptTriggers.STATE.COMPLETE;
				if(OnScriptTriggerComplete != null)
				{
					OnScriptTriggerComplete(key);
				}
				return true;
			default:
				return base.DispatchEvent (tokens);
			}
		}
		
		public void OnContextMenuClick( ObjectController selectedObject, ContextMenuController.ContextButton buttonType )
		{
			if(mContextMenuEvents == null || mContextMenuEvents.Length == 0)
			{
				return;
			}
			string moduleCategory = null;
			string moduleType = null;
			// With no selected object both values stay null, so only rules without a tag and
			// without a type list can match.
			if(selectedObject != null && selectedObject.CurrentContext != null)
			{
				moduleCategory = selectedObject.Kind;
				if(!selectedObject.CurrentContext.TryGetValue("type.type", out moduleType))
				{
					moduleType = null;
				}
			}
			foreach(ContextMenuButtonEvent btnEvent in mContextMenuEvents)
			{
				if(btnEvent.ButtonType == buttonType)
				{
					// For example, a rule with no tag and no types matches any selection, while a
					// rule with types ["x"] needs the object's type.type to be "x".
					bool hasRequiredController = string.IsNullOrEmpty(btnEvent.RequiredControllerTag) || btnEvent.RequiredControllerTag == moduleCategory;
					bool hasRequiredType = btnEvent.RequiredControllerTypes == null || btnEvent.RequiredControllerTypes.Length == 0 || btnEvent.RequiredControllerTypes.Contains(moduleType);
					if(hasRequiredController && hasRequiredType)
					{
						Trigger(btnEvent.TriggerKey);
						return;
					}
				}
			}
		}

		/// <summary>
		/// Determines whether a given trigger is pending completion
		/// </summary>
		/// <returns>
		/// true if the trigger is pending completion by the server; otherwise, false.
		/// </returns>
		public bool IsTriggerPendingCompletion(string key)
		{
			int state;
			if(IsDisposed || string.IsNullOrEmpty(key) || mTriggerContext == null || !mTriggerContext.TryGetValue(key + ".state", out state))
			{
				return false;
			}
			return state == (int)ScriptTriggers.STATE.PENDING;
		}
		
		public void Trigger( string key )
		{
			int state;
			// A missing state entry or COMPLETE blocks the request; any other state value is sent
			// on to base comms.
			if(IsDisposed || Controller == null || Controller.BaseComms == null || mTriggerContext == null || !mTriggerContext.TryGetValue(key + ".state", out state) || state == (int)ScriptTriggers.STATE.COMPLETE)
			{
				return;
			}
			Controller.BaseComms.Trigger(Id, key);
		}
		
		public void Cancel( string key )
		{
			int state;
			// Unlike Trigger, cancelling only requires the state entry to exist, whatever its
			// value.
			if(IsDisposed || Controller == null || Controller.BaseComms == null || mTriggerContext == null || !mTriggerContext.TryGetValue(key + ".state", out state))
			{
				return;
			}
			Controller.BaseComms.CancelProcess(Id, key);
		}
		
		public string GetModuleBreadcrumbScriptCode( ModuleController controller )
		{
			string category, type;
			if(controller == null || controller.CurrentContext == null || !controller.CurrentContext.TryGetValue("type.category", out category) || !controller.CurrentContext.TryGetValue("type.type", out type) || string.IsNullOrEmpty(category) || string.IsNullOrEmpty(type))
			{
				return null;
			}

			// The first button whose rules match this module decides the answer: its trigger key
			// if pending, otherwise null.
			foreach(KeyValuePair<string, ContextMenuBreadcrumb[]> btnToBcMap in mContextMenuButtonBreadcrumbs)
			{
				string trigger = GetScriptCode(btnToBcMap.Value, category, type, true);
				if(!string.IsNullOrEmpty(trigger))
				{
					if(IsTriggerPendingCompletion(trigger))
					{
						return trigger;
					}
					else
					{//if one button has a breadcrumb then no other context menu buttons can have one
						return null;
					}
				}
			}
			return null;
		}
		
		public string GetContextMenuBreadcrumbScriptCode(ObjectController controller, string buttonName)
		{
			if(controller == null || string.IsNullOrEmpty(buttonName) || controller.CurrentContext == null)
			{
				return null;
			}
			ContextMenuBreadcrumb[] breadcrumbs;
			if(mContextMenuButtonBreadcrumbs.TryGetValue(buttonName, out breadcrumbs) && breadcrumbs != null)
			{
				string category; 
				if(!controller.CurrentContext.TryGetValue("type.category", out category))
				{
					category = null;
				}
				string type; 
				if(!controller.CurrentContext.TryGetValue("type.type", out type))
				{
					type = null;
				}
				// GetScriptCode may return null; IsTriggerPendingCompletion then returns false, so
				// null comes back.
				string trigger = GetScriptCode(breadcrumbs, category, type, false);
				if(IsTriggerPendingCompletion(trigger))
				{
					return trigger;
				}
			}
			return null;
		}
		
		/// <summary>
		/// Returns the first rule's trigger key that passes. Module mode skips rules whose
		/// ShowOnModule is false; context-menu mode returns at once on a rule that ignores module
		/// restriction. Otherwise a rule matches when its category equals moduleCategory, or when
		/// moduleType is in its type list.
		/// </summary>
		private string GetScriptCode(ContextMenuBreadcrumb[] breadcrumbs, string moduleCategory, string moduleType, bool isModuleBreadcrumb)
		{
			foreach(ContextMenuBreadcrumb bc in breadcrumbs)
			{
				if(isModuleBreadcrumb && !bc.ShowOnModule)
				{
					continue;
				}
				if(!isModuleBreadcrumb && bc.ContextMenuIconIgnoresModuleRestriction)
				{
					return bc.TriggerKey;
				}
				if((!string.IsNullOrEmpty(bc.ModuleCategory) && bc.ModuleCategory == moduleCategory) || (!string.IsNullOrEmpty(moduleType) && bc.RequiredControllerTypes != null && bc.RequiredControllerTypes.Contains(moduleType)))
				{
					return bc.TriggerKey;
				}
			}
			return null;
		}
		
		public override void OnBasePropertySet (string name, object value)
		{
			// Fires when the active-id property is set and ActiveTrigger reads empty, notifying
			// RootView before the base handling runs.
			if(name == ACTIVE_SCRIPT_ID_CONTEXT && !IsTriggerRunning)
			{
				Singleton<RootView>.Inst.OnScriptTriggerCompleted();
			}
			base.OnBasePropertySet (name, value);
		}
	}
}
