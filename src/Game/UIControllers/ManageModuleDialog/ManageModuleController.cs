/*
 * Builds the module-management dialog around a TBar: Init records the target module id, loads that
 * module's UI prefab from a path built from its context type and level, and adds it as a slot
 * group. It then fills TBar categories and tabs from the module component type list. Clicks on
 * empty or occupied item slots switch the TBar to the matching tab; both handlers are attached in
 * CreateItems and removed in OnDestroy. TBarController.Init must run before any slot group,
 * category or tab is added. If TBarController is null, Init only stores the controller and target
 * id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.TBar.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.ManageModuleDialog {
	public class ManageModuleController : DialogController {
		//Components
		public TBarController TBarController;
		public ManageModuleDialog.Components.ModuleSlotGroupScrollerManager ModuleScroller;

		//Members
		private global::Game.Controllers.BaseController mController;
		private string[] mModuleEquipmentList;
		private string mTargetID;

		public BaseController Controller {
			get { return mController; }
		}

		//Frame Updates
		private void Update() {
			//Nothing here now
		}

		protected override void OnDestroy() {
			ItemSlot.OnItemSlotClicked -= OnItemSlotClicked;
			TBarController.OnOccupiedSlotClicked -= OnOccupiedSlotClicked;
			// The loop breaks after its first pass, so only the first EditModuleController found
			// is cancelled and disposed; an empty list goes straight to base.OnDestroy.
			List<EditModuleController> list = Controller.FindAllObjectsOf<EditModuleController>().ToList();
			foreach (EditModuleController ctrl in list) {
				ctrl.Cancel();
				ctrl.Dispose();
				break;
			}
			base.OnDestroy();
		}

		public void Init(ObjectController moduleController) {
			Init(moduleController.Id);
		}

		/// <summary>
		/// Order matters here: the TBar is initialised first, then the module prefab load starts,
		/// then CreateItems adds categories and tabs.
		/// </summary>
		public void Init(string moduleID) {
			mController = RootView.Inst.BaseControl;
			mTargetID = moduleID;
			if (TBarController != null) {
				TBarController.Init(this);
				ShowIndividualModule(mTargetID);
				CreateItems();
			}
		}

		private void ShowAllModules() {
			// ContinueInit is given to MultiStageCallback.Create as its completion action. Each
			// prefab load gets a child call, which OnModuleLoaded disposes. A module whose prefab
			// path is empty gets no child call.
			using (var call = MultiStageCallback.Create("ShowAllModules", ContinueInit)) {
				foreach (ModuleController module in Controller.FindAllObjectsOf<ModuleController>()) {
					string prefab = GetModulePrefab(module);
					if (!string.IsNullOrEmpty(prefab)) {
						DataManager.Inst.Load(prefab, Call<object>.Make(OnModuleLoaded, module, call.CreateChildCall(prefab)));
					}
				}
			}
		}

		private void ShowIndividualModule(string moduleID) {
			// A missing module or empty prefab path leaves the TBar with no slot group, but
			// CreateItems still runs afterwards from Init.
			ModuleController module = Controller.FindObj<ModuleController>(moduleID);
			if (module != null) {
				string prefab = GetModulePrefab(module);
				if (!string.IsNullOrEmpty(prefab)) {
					DataManager.Inst.Load(prefab, Call<object>.Make(OnSingleModuleLoaded, module));
				}
			}
		}

		private void OnSingleModuleLoaded(object obj, ModuleController module) {
			GameObject moduleGO = obj as GameObject;
			DebugUtils.Assert(obj != null);
			// The loaded prefab becomes the module's slot group, the default group is selected,
			// and the tabs are then limited to the module's slot types.
			TBarController.AddSlotGroup(module, moduleGO);
			TBarController.SelectDefaultSlotGroup();
			SetTabs(module);
		}

		/// <summary>
		/// Waits one frame before looking up the slot group for mTargetID. An empty id, or an id
		/// with no matching group, falls back to the default slot group.
		/// </summary>
		private IEnumerator SelectDefaultModule() {
			yield return null;
			if (!string.IsNullOrEmpty(mTargetID)) {
				SlotGroup selectMod = TBarController.GetSlotGroupByControllerId(mTargetID);
				if (selectMod != null) {
					TBarController.ScrollToSlotGroup(selectMod.transform);
				}
				else {
					TBarController.SelectDefaultSlotGroup();
				}
			}
			else {
				TBarController.SelectDefaultSlotGroup();
			}
		}

		/// <summary>
		/// Chooses a size suffix from the module's context level and tag, then builds the prefab
		/// path. Non-Outpost, non-Minefield levels map to ranges: below 4 gives "01", 4–6 gives
		/// "04", 7–9 gives "07", and 10 or more gives "10". Outposts use "0" plus the raw level, so
		/// level 3 gives "03" and level 12 gives "012". Minefields always give "10". If type or
		/// level is missing from the context, the method returns an empty string, and callers then
		/// skip loading.
		/// </summary>
		private string GetModulePrefab(ModuleController selectedModule) {
			string type;
			int level;
			if (selectedModule.CurrentContext.TryGetValue("type.type", out type) && selectedModule.CurrentContext.TryGetValue("type.level", out level)) {
				string sizeModifier = "10";
				if (selectedModule.GetContextMenuTag() == "Outpost") {
					sizeModifier = "0" + level;

				}
				else if (selectedModule.GetContextMenuTag() == "Minefield") {
				    sizeModifier = "10";
				}
				else if (level < 4) {
					sizeModifier = "01";
				}
				else if (level >= 4 && level < 7) {
					sizeModifier = "04";
				}
				else if (level >= 7 && level < 10) {
					sizeModifier = "07";
				}
				else {
					sizeModifier = "10";
				}
				// The last two characters of the type are dropped and replaced by the size suffix.
				// For example, type "turret01" at level 5 gives "turret04.prefab". A type shorter
				// than two characters makes Substring throw.
				type = type.Substring(0, type.Length - 2);
				StringBuilder sb = StringUtil.EmptyStringBuilder;
				// The shared builder is reset to length zero so that earlier contents do not end
				// up in the path.
				sb.Length = 0;
				return sb.Append("UIAssets/Prefabs/ManageModule/Modules/").Append(type).Append(sizeModifier).Append(".prefab").ToString();
			}
			return string.Empty;
		}

		private void ContinueInit() {
			StartCoroutine(SelectDefaultModule());
		}

		private void OnModuleLoaded(object obj, ModuleController module, MultiStageCallback callback)
		{
			using (callback)
			{
				GameObject moduleGO = obj as GameObject;
				DebugUtils.Assert(obj != null);
				TBarController.AddSlotGroup(module, moduleGO);
			}
		}

		/// <summary>
		/// Each entry in the component type list is read from the context "objects.&lt;name&gt;".
		/// It is grouped into a category named after its slot type and filed under a tab. A
		/// category and its tab are each created only the first time that slot type or filter group
		/// appears.
		/// </summary>
		private void CreateItems() {
			//All Component objects are located $ objects.(COMPONENT NAME)
			mModuleEquipmentList = RootView.Inst.ModuleComponentTypeList();
			for (int CompListIndex = 0; CompListIndex < mModuleEquipmentList.Length; CompListIndex++) {
				Context componentContext = Context.Root.Get("objects." + mModuleEquipmentList[CompListIndex]);
				string equipmentType;
				// Types containing "BLU" are shown only when "objects.BLU_<type>.cur" is at least
				// 1; a quantity below 1 skips the entry. Other types are always added.
				if (componentContext.TryGetValue("type", out equipmentType) && !string.IsNullOrEmpty(equipmentType) && equipmentType.Contains("BLU")) {
					int currentQty;
					Context.Root.TryGetValue("objects.BLU_" + equipmentType + ".cur", out currentQty);
					if (currentQty < 1) {
						continue;
					}
				}

				// The slot type is the component name without its last three characters, so
				// "ABC_01" becomes category "ABC". Names shorter than three characters make
				// Substring throw.
				string slotType = mModuleEquipmentList[CompListIndex].Substring(0, mModuleEquipmentList[CompListIndex].Length - 3);
				int componentLevel;
				// If the level is missing, componentLevel keeps the value TryGetValue assigns.
				componentContext.TryGetValue("level", out componentLevel);

				if (TBarController.HasCategory(slotType)) {
					TBarController.AddItemContextToCategory(slotType, "objects." + mModuleEquipmentList[CompListIndex], componentLevel);
				}
				else {
					GenericCategory category = new GenericCategory();
					category.Init(slotType);
					TBarHelper.CATEGORY_FILTERS categoryTabGroup = determineTabGroup(componentContext);
					category.TabGroup = categoryTabGroup;
					TBarController.AddCategory(slotType, category);
					// The tab group is taken from the first component seen for this slot type;
					// later components of the same type do not change it.
					TBarController.AddItemContextToCategory(slotType, "objects." + mModuleEquipmentList[CompListIndex], componentLevel);
					if (!TBarController.TabExists(categoryTabGroup)) {
						TBarController.AddTab(categoryTabGroup);
					}
				}

			}
			// Category context paths are refreshed once, after all items are added. The Weapons
			// tab is then selected as the starting view.
			TBarController.updateAllCategoryContextPaths();
			TBarController.SelectTab(TBarHelper.CATEGORY_FILTERS.Weapons, true);

			// These handlers are subscribed only after the items exist, and OnDestroy unsubscribes
			// both.
			ItemSlot.OnItemSlotClicked += OnItemSlotClicked;
			TBarController.OnOccupiedSlotClicked += OnOccupiedSlotClicked;
		}

		/// <summary>
		/// Maps the "equipSlotRestriction" text to a tab group by substring, checked in the order
		/// AM, SP, HI. A value containing both "AM" and "SP" therefore gives Armor. Any other
		/// non-empty value gives Weapons, and a missing or empty value gives None.
		/// </summary>
		private TBarHelper.CATEGORY_FILTERS determineTabGroup(Context c) {
			string UIFilter;
			c.TryGetValue("equipSlotRestriction" , out UIFilter);
			if (UIFilter != String.Empty && UIFilter != null)
				if (UIFilter.Contains("AM"))
				{
					return TBarHelper.CATEGORY_FILTERS.Armor;
				}
				else if (UIFilter.Contains("SP"))
				{
					return TBarHelper.CATEGORY_FILTERS.Special;
				}
				else if (UIFilter.Contains("HI"))
				{
					return TBarHelper.CATEGORY_FILTERS.Shields;
				}
				else
				{
					return TBarHelper.CATEGORY_FILTERS.Weapons; //covers Blue
				}
					
			else
			{
				return TBarHelper.CATEGORY_FILTERS.None;
			}
		}

		private void OnItemSlotClicked(ItemSlot it) {
			TBarController.SelectTab(TabGroupFromSlotType(it.mType), true);
		}

		/// <summary>
		/// The tab and category are selected first, then the item together with its slot, so the
		/// item is looked up in an already open category.
		/// </summary>
		private void OnOccupiedSlotClicked(Item item, ItemSlot slot) {
			TBarController.SelectTab(TabGroupFromSlotType(slot.mType), false);
			TBarController.SelectCategory(item.CurrentCategory, false);
			TBarController.SelectItem(item, slot);
		}

		/// <summary>
		/// Produces one tab filter per slot type of the module; repeated slot types give repeated
		/// filters.
		/// </summary>
		public void SetTabs(ModuleController moduleController) {
			List<TBarHelper.SLOT_TYPE> types = moduleController.GetSlotTypes();
			TBarHelper.CATEGORY_FILTERS[] tabFilters = new TBarHelper.CATEGORY_FILTERS[types.Count];
			for (int i = 0; i < types.Count; i++) {
				tabFilters[i] = TabGroupFromSlotType(types[i]);
			}
			TBarController.FilterTabs(tabFilters, false);
		}

		/// <summary>
		/// AM, HI and SP have their own tabs; every other slot type falls into Weapons.
		/// </summary>
		private TBarHelper.CATEGORY_FILTERS TabGroupFromSlotType(TBarHelper.SLOT_TYPE type) {
			switch (type) {
				case TBarHelper.SLOT_TYPE.AM: return TBarHelper.CATEGORY_FILTERS.Armor;
				case TBarHelper.SLOT_TYPE.HI: return TBarHelper.CATEGORY_FILTERS.Shields;
				case TBarHelper.SLOT_TYPE.SP: return TBarHelper.CATEGORY_FILTERS.Special;
				default: return TBarHelper.CATEGORY_FILTERS.Weapons;
			}
		}

		//Click Handlers
		public void ClickCloseButton() {
			Close();
		}
	}
}
