using System;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.AllianceDialog;
using Game.UIControllers.AllianceDialog.Components;
using Game.UIControllers.AllianceDialog.Components.Create;
using Game.UIControllers.Bookmarks;
using Game.UIControllers.Common;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.ResearchDialogV2;
using Game.UIControllers.ResearchDialogV2.Components;
using Game.UIControllers.StoreDialog;
using Game.UIControllers.StoreDialog.Components.Construct;
using Game.UIControllers.TBar.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using UnityEngine;
using Xunit;
using com.belvora.net.proto;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The dialogs through their own controllers, spawned as RootView spawns them from prefabs built here the way the
	// prefabs hold them, in a scene signed in to the stand-in server (UiScene).
	[Collection("Engine")]
	public class DialogTests : IDisposable
	{
		/// <summary>
		/// Each test creates its own scene first; Dispose releases it after every test.
		/// </summary>
		private UiScene mScene;

		public void Dispose()
		{
			// The field stays null if the UiScene constructor threw.
			if (mScene != null)
			{
				mScene.Dispose();
			}
		}

		// The game data's modules: the store's construct tab lists the level-1 ones the player may build (not Zyn
		// production, not labs or yards the server has not marked buildable, "cb"); picking one and its construct button
		// sends the base's build command. The turret costs more ore than the base has: the server refuses to build it with
		// a message, and its missing resources are the base's bulk-buy offer. Declined, it lets nothing through, not even once
		// the ore mine's offer is accepted; accepted, the store closes, and the turret is built.
		[Fact]
		public void StoreListsConstructibleModulesAndBuysOne()
		{
			mScene = new UiScene();
			// the base's data, as the game asks for it once connected (its game features, its bulk-buy offer), and a lab
			// marked buildable
			mScene.BaseComms.GetBase();
			// This marks the lab buildable ("cb"), which puts it in the construct tab's list.
			mScene.ServerSays("i ResearchLab cb 1");
			// The wait covers the game features as well as the initial data, so the store opens
			// with both in place.
			Assert.True(mScene.Pump(delegate { return RootView.Inst.BaseControl.InitialDataLoaded && RootView.Inst.BaseControl.GameFeatures.IsEnabled("events"); }), "no base data");
			InBaseView();
			mScene.CachePrefab("UIAssets/Prefabs/ConstructDialog/ConstructDialog.prefab", StorePrefab());
			PopupPrefabs(mScene.Prefab("Popups"), "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");

			RootView.Inst.SpawnStoreDialog(null, null);
			StoreButton[] buttons = null;
			Assert.True(mScene.Pump(delegate { buttons = UnityEngine.Object.FindObjectsOfType<StoreButton>(); return buttons.Length > 0; }), "no modules listed");
			// The labels are read only after the list has had frames to bind and lay out.
			mScene.Frames(20);
			string[] listed = Array.ConvertAll(buttons, b => b.GetComponentInChildren<UILabel>().text);
			// FindObjectsOfType returns objects in no set order, so the labels are sorted before
			// they are compared.
			Array.Sort(listed);
			// Exactly the level-1 modules the player may build; nothing else is listed.
			Assert.Equal(new[] { "Defense Turret", "Naval Research Lab", "Ore Mine" }, listed);

			StoreButton lab = Array.Find(buttons, b => b.ContextPath == "ResearchLab");
			Click(lab.Selected);
			Assert.True(lab.Selected.Selected);
			Click(UnityEngine.Object.FindObjectOfType<ConstructModuleDetails>().mConstruct);
			Assert.True(mScene.WaitReceived("base", "n ResearchLab"), mScene.Log);
			// The sent command must be exactly "n ResearchLab"; this rules out the form with a
			// trailing 1.
			Assert.False(mScene.Received("base", "n ResearchLab 1"));

			TurretDenied();
			Click(PopupButton(Offer("Turret01", "DEFENSE TURRET"), "cancel"));
			// Declining sends the offer's command ending in "c".
			Assert.True(mScene.WaitReceived("base", "c 170 c"), mScene.Log);
			Click(PopupButton(Offer("ORE_MINE_01", "ORE MINE"), "ok"));
			Assert.True(mScene.WaitReceived("base", "c 170 y,1"), mScene.Log);
			// The ore mine's offer was accepted and the turret is still refused, so an accepted
			// offer for one module covers no other.
			TurretDenied();

			Click(PopupButton(Offer("Turret01", "DEFENSE TURRET"), "ok"));
			// Both accepted offers send the same "c 170 y,1", so only the count tells that the
			// turret's accept went out as well: one from the ore mine, one from the turret.
			Assert.True(mScene.Pump(delegate { return Array.FindAll(mScene.Server.ReceivedMessages, m => m == "base: c 170 y,1").Length == 2; }), mScene.Log);
			// Accepting the turret's offer closes the store; the next construct reopens it.
			Assert.True(mScene.Pump(delegate { return UIManager.Inst.GetOpenDialogOfType<StoreDialogController>() == null; }), "the store stayed open");

			Click(StoreModule("Turret01").Selected);
			Click(UnityEngine.Object.FindObjectOfType<ConstructModuleDetails>().mConstruct);
			// Object 135 is left out, so only a turret module other than it counts as the one just
			// built.
			Assert.True(mScene.Pump(delegate { return RootView.Inst.BaseControl.AllObjects.Exists(o => o is ModuleController && o.Id != "135" && "Turret01".Equals(o.CurrentContext["type.type"])); }), "the turret was not built; " + mScene.Log);
		}

		// The turret's construct, refused with the message, which the player closes.
		private void TurretDenied()
		{
			Click(StoreModule("Turret01").Selected);
			Click(UnityEngine.Object.FindObjectOfType<ConstructModuleDetails>().mConstruct);
			Assert.True(mScene.Pump(delegate { return BootedGame.Popup("nres") != null; }), "no message for the turret denied; " + mScene.Log);
			// The message's context names the refused module.
			Assert.Equal("Turret01", Context.Root["dialogs.nres.obj.type"]);
			Click(PopupButton(BootedGame.Popup("nres"), "ok"));
			// Waiting for the message to close keeps the next step from finding this popup again.
			Assert.True(mScene.Pump(delegate { return BootedGame.Popup("nres") == null; }), "the message stayed open");
		}

		// The store opened again, the module of that type once listed.
		private StoreButton StoreModule(string type)
		{
			// The store is spawned on every call, since an accepted offer closes it.
			RootView.Inst.SpawnStoreDialog(null, null);
			StoreButton module = null;
			Assert.True(mScene.Pump(delegate { module = Array.Find(UnityEngine.Object.FindObjectsOfType<StoreButton>(), b => b.ContextPath == type); return module != null; }), "no " + type + " listed");
			mScene.Frames(20);
			return module;
		}

		// The bulk-buy offer of a module's missing resources, as the store's buy button asks for it.
		private GenericPopupDialogController Offer(string type, string header)
		{
			Click(StoreModule(type).Selected);
			Click(UnityEngine.Object.FindObjectOfType<ConstructModuleDetails>().mBuyResource);
			GenericPopupDialogController offer = null;
			// The header is checked so that the offer found belongs to this module and not to one
			// opened earlier.
			Assert.True(mScene.Pump(delegate { offer = BootedGame.Popup("BULK_BUY_RESOURCES"); return offer != null && offer.HeaderLabel.text == header; }), "no offer; " + mScene.Log);
			// The buy button first asks the base for the module's missing resources ("nr" with the
			// type).
			Assert.Contains("base: nr " + type, mScene.Server.ReceivedMessages);
			return offer;
		}

		// The player is in the base view (RootView's view type once the base view is up).
		private static void InBaseView()
		{
			Set(RootView.Inst, "mCurrentViewType", RootView.ViewType.Base);
		}

		// ConstructDialog.prefab: the store with its tab group; the construct tab builds its content from its own prefab
		// into the content container.
		private GameObject StorePrefab()
		{
			GameObject root = mScene.Prefab("ConstructDialog");
			root.AddComponent<UIWidget>();
			StoreDialogController store = root.AddComponent<StoreDialogController>();
			TabGroupManager tabGroup = TabGroup(root, "Tabs", TabGroupManager.TabGroupLevel.First);
			tabGroup.mTabs = new Tab[] { Tab(tabGroup, "construct", store, Child(root, "Content"), ConstructContentPrefab()) };
			GameObject eventTab = Child(tabGroup.gameObject, "EventTab");
			// The event tab starts inactive.
			eventTab.SetActive(false);
			store.mTabGroup = tabGroup;
			Set(store, "mTabGroupGrid", tabGroup.mLayouGrid);
			Set(store, "mEventTab", eventTab);
			return root;
		}

		// The construct tab's content: the module switches (one StoreButton each, from its prefab) over the game data's
		// objects, and the details panel of the selected module with its construct buttons and stats.
		private GameObject ConstructContentPrefab()
		{
			GameObject root = mScene.Prefab("ConstructTabContent");
			root.AddComponent<UIWidget>();
			// The module switches run over the game data's "objects".
			root.AddComponent<ContextPathComponent>().Path = "objects";
			ModuleTabContent tabContent = root.AddComponent<ModuleTabContent>();
			GameObject detailsObject = Child(root, "Details");
			ContextPathComponent detailsPath = detailsObject.AddComponent<ContextPathComponent>();
			ConstructModuleDetails details = detailsObject.AddComponent<ConstructModuleDetails>();
			details.mContext = detailsPath;
			details.mTabContent = tabContent;
			details.mConstruct = Button(detailsObject, "Construct", details, "OnConstructModuleClick");
			details.mInstant = Button(detailsObject, "Instant", details, "OnInstantConstructModuleClick");
			details.mBuyResource = Button(detailsObject, "BuyResources", details, "OnBuyResourcesButtonClick");
			details.mStatsList = Child<StatsList>(detailsObject, "Stats");
			details.mStatsList.mRootDialog = root;
			details.mStatsList.mStatsTable = Child<UITable>(details.mStatsList.gameObject, "Table");
			SwitchGroup modules = Child<SwitchGroup>(root, "Modules");
			Set(modules, "mLayoutTable", Child<UITable>(modules.gameObject, "Table"));
			Set(modules, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			// The group writes the selected module's path into the details panel's context.
			Set(modules, "mDetailsPanelPath", detailsPath);
			Set(modules, "mSwitchPrefab", StoreButtonPrefab());
			tabContent.mBuildModuleDetails = details;
			tabContent.mModuleGroup = modules;
			return root;
		}

		private GameObject StoreButtonPrefab()
		{
			GameObject root = mScene.Prefab("StoreButton");
			root.AddComponent<UIWidget>();
			ContextPathComponent path = root.AddComponent<ContextPathComponent>();
			StoreButton button = root.AddComponent<StoreButton>();
			ContextLabelComponent name = Child<ContextLabelComponent>(root, "Name");
			Set(name, "SourceText", "[name]");
			Set(button, "mSelected", Button(root, "Switch", button, "OnSwitchClicked", "selected"));
			Set(button, "mSwitchContextPath", path);
			Set(button, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			return root;
		}

		// The game data's technologies: the research dialog of the base's naval lab (NAL) lists that lab's research items,
		// those of the open tab (weapons) shown. The armor plating is more than the base can afford: the server denies its
		// research with a message. Picking the laser and its research button sends the lab's research command; the server's
		// answer starts the process, which shows on the laser and in the cost panel and, its time passed, ends in the model:
		// the server then tells the laser researched, and the laser 2 that needs it becomes available. The armor plating's
		// missing resources bought from the cost panel: the server's offer, accepted, researches it.
		[Fact]
		public void ResearchDialogListsResearchItemsAndStartsOne()
		{
			mScene = new UiScene();
			// the server's minutes pass as seconds
			mScene.Server.Options.AnswerDelayScale = 1.0 / 60;
			// the base's data, as the game asks for it once connected
			mScene.BaseComms.GetBase();
			Assert.True(mScene.Pump(delegate { return RootView.Inst.BaseControl.InitialDataLoaded; }), "no base data");
			mScene.CachePrefab("UIAssets/Prefabs/ResearchV2/ResearchDialog.prefab", ResearchPrefab());
			PopupPrefabs(mScene.Prefab("Popups"), "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");

			// 103 is the lab the dialog opens for; the same id is looked up as the lab further
			// down.
			new BaseView().SpawnResearchDialog("103");
			ResearchItemV2[] items = null;
			Assert.True(mScene.Pump(delegate { items = ListedItems(); return items.Length > 0; }), "no research items listed");
			mScene.Frames(20);
			string[] listed = Array.ConvertAll(items, i => i.Type);
			Array.Sort(listed);
			Assert.Equal(new[] { "RES_ARM_PLATE_01", "RES_HUL_REB_ART_MET_04", "RES_HUL_REB_DPS_MET_01", "RES_WEA_LASER_01", "RES_WEA_LASER_02" }, listed);
			// All five items are in the list, but only the open tab's are active: the weapons tab,
			// the first in mLabTabs.
			ResearchItemV2[] shown = Array.FindAll(items, i => i.gameObject.activeSelf);
			string[] weapons = Array.ConvertAll(shown, i => i.Type);
			Array.Sort(weapons);
			Assert.Equal(new[] { "RES_WEA_LASER_01", "RES_WEA_LASER_02" }, weapons);
			ResearchItemV2 laser = Array.Find(items, i => i.Type == "RES_WEA_LASER_01");
			Assert.Equal("avail", laser.GetState());

			ResearchCostPanelV2 costs = UnityEngine.Object.FindObjectOfType<ResearchCostPanelV2>();
			ModuleController lab = (ModuleController)RootView.Inst.BaseControl.FindObj("103");
			ResearchTab[] tabs = UnityEngine.Object.FindObjectsOfType<ResearchTab>();
			Click(Array.Find(tabs, t => t.Tab == TBarHelper.CATEGORY_FILTERS.Ship_Armor).mSelected);
			ResearchItemV2 plating = Array.Find(items, i => i.Type == "RES_ARM_PLATE_01");
			Assert.True(mScene.Pump(delegate { return plating.gameObject.activeSelf && !laser.gameObject.activeSelf; }), "the armor tab shows no plating");
			Click(plating.Selected);
			// GetComponentInChildren returns the first MultiStateButton under mResearch, which is
			// the research button because ResearchPrefab adds it before the instant and buy
			// buttons.
			Click(costs.mResearch.GetComponentInChildren<MultiStateButton>());
			Assert.True(mScene.Pump(delegate { return UIManager.Inst.GetDialogPackageWithTag(RootView.Inst.GetGenericPopupTag("nres")) != null; }), "no message for the research denied");
			// the message's context: the lab it is about, and the item denied
			Assert.Equal("Naval Research Lab", Context.Root["dialogs.nres.type.name"]);
			Assert.Equal("RES_ARM_PLATE_01", Context.Root["dialogs.nres.obj.type"]);
			// A denied research leaves the lab idle.
			Assert.Equal("idle", lab.GetCurrentStateTag());

			Click(Array.Find(tabs, t => t.Tab == TBarHelper.CATEGORY_FILTERS.Ship_Weapon).mSelected);
			Assert.True(mScene.Pump(delegate { return laser.gameObject.activeSelf; }), "the weapons tab shows no laser");
			Click(Array.Find(items, i => i.Type == "RES_WEA_LASER_02").Selected);
			// A locked item hides the research controls.
			Assert.False(costs.mResearch.activeSelf, "the locked item offers research");
			Click(laser.Selected);
			Assert.True(costs.mResearch.activeSelf, "the available item offers no research");
			Click(costs.mResearch.GetComponentInChildren<MultiStateButton>());
			Assert.True(mScene.WaitReceived("base", "c 103 b,RES_WEA_LASER_01"), mScene.Log);
			// As with the store, the command must not be the form with a trailing ",1".
			Assert.False(mScene.Received("base", "c 103 b,RES_WEA_LASER_01,1"));
			Assert.True(mScene.Pump(delegate { return lab.GetCurrentStateTag() == "research"; }), "the research did not start");
			Assert.Equal("inprogress", laser.GetState());
			Assert.True(costs.mResearching.activeSelf && costs.mResearchingHeading.activeSelf, "the cost panel does not show the research");
			// 300 seconds is the five minutes the frame below advances.
			Assert.Equal(300f, lab.CurrentProcess.Duration);

			// five minutes pass: the process ends in the model
			FrameLoop.RunFrame(300f);
			mScene.Frames(2);
			Assert.Equal("idle", lab.GetCurrentStateTag());
			Assert.NotEqual("inprogress", laser.GetState());
			ResearchItemV2 laser2 = Array.Find(items, i => i.Type == "RES_WEA_LASER_02");
			Assert.True(mScene.Pump(delegate { return laser.GetState() == "normal" && laser2.GetState() == "avail"; }), "the research did not end: " + laser.GetState() + ", " + laser2.GetState());

			// The refusal message from the plating's denied research is still open at this point;
			// it is closed before the armor tab is used again.
			Click(PopupButton(BootedGame.Popup("nres"), "ok"));
			Click(Array.Find(tabs, t => t.Tab == TBarHelper.CATEGORY_FILTERS.Ship_Armor).mSelected);
			Click(plating.Selected);
			// The buy button is found by name, since GetComponentInChildren would return the
			// research button.
			Click(costs.mResearch.transform.Find("BuyResources").GetComponent<MultiStateButton>());
			GenericPopupDialogController offer = null;
			Assert.True(mScene.Pump(delegate { return (offer = BootedGame.Popup("BULK_BUY_RESOURCES")) != null; }), "no offer; " + mScene.Log);
			Assert.Equal("ARMOR PLATING I", offer.HeaderLabel.text);
			Click(PopupButton(offer, "ok"));
			Assert.True(mScene.Pump(delegate { return lab.GetCurrentStateTag() == "research" && plating.GetState() == "inprogress"; }), "the plating is not researched; " + mScene.Log);
		}

		private static ResearchItemV2[] ListedItems()
		{
			ResearchControllerV2 dialog = UnityEngine.Object.FindObjectOfType<ResearchControllerV2>();
			// Until the dialog and its switches exist, an empty array keeps Pump waiting instead
			// of throwing.
			if (dialog == null || dialog.mResearchItemList.Switches == null)
			{
				return new ResearchItemV2[0];
			}
			return Array.ConvertAll(dialog.mResearchItemList.Switches, s => (ResearchItemV2)s);
		}

		// ResearchDialog.prefab (research V2): lab header, the tabs of each lab's item categories (from a tab prefab),
		// the item list (from an item prefab) in a scroll view, the "show available" switch and the cost panel with
		// its research button.
		private GameObject ResearchPrefab()
		{
			GameObject root = mScene.Prefab("ResearchDialog");
			root.AddComponent<UIWidget>();
			ResearchControllerV2 dialog = root.AddComponent<ResearchControllerV2>();
			dialog.mHeaderContext = Child<ContextPathComponent>(root, "Header");
			dialog.mShowAvailSwitch = Button(root, "ShowAvailable", dialog, "OnFilterAToggle");
			dialog.mGridAnchor = Child<UIAnchor>(root, "GridAnchor");
			dialog.mTabManager = TabGroup(root, "Tabs", TabGroupManager.TabGroupLevel.First);
			dialog.mTabPrefab = ResearchTabPrefab();
			ResearchControllerV2.LabTabList weapons = new ResearchControllerV2.LabTabList();
			// "NAL" is the lab whose tabs these are.
			weapons.lab = "NAL";
			// Weapons comes first; the test expects that tab open when the dialog starts.
			weapons.Tabs = new ResearchControllerV2.LabTab[] { LabTab(TBarHelper.CATEGORY_FILTERS.Ship_Weapon), LabTab(TBarHelper.CATEGORY_FILTERS.Ship_Armor) };
			dialog.mLabTabs = new ResearchControllerV2.LabTabList[] { weapons };

			GameObject costsObject = Child(root, "Costs");
			ResearchCostPanelV2 costs = costsObject.AddComponent<ResearchCostPanelV2>();
			costs.mContextPath = costsObject.AddComponent<ContextPathComponent>();
			costs.mParentDialog = dialog;
			costs.mPreReqs = Child(costsObject, "PreReqs");
			costs.mReseached = Child(costsObject, "Researched");
			costs.mResearching = Child(costsObject, "Researching");
			costs.mResearching.AddComponent<ContextPathComponent>();
			costs.mResearchingHeading = Child(costs.mResearching, "ResearchingHeading");
			costs.mReseachBusyHeading = Child(costs.mResearching, "BusyHeading");
			costs.mResearch = Child(costsObject, "Research");
			// Keep this button first among mResearch's children; the test finds it with
			// GetComponentInChildren, which would otherwise return a later one.
			Button(costs.mResearch, "ResearchButton", costs, "OnResearchClicked");
			Button(costs.mResearch, "InstantButton", costs, "OnResearchInstantClicked");
			Button(costs.mResearch, "BuyResources", costs, "OnBuyResourcesButtonClicked");
			costs.mList = Child<UIGrid>(costs.mPreReqs, "List");
			costs.mStats = Child<StatsList>(costsObject, "Stats");
			costs.mStats.mRootDialog = root;
			costs.mStats.mStatsTable = Child<UITable>(costs.mStats.gameObject, "Table");

			GameObject listObject = Child(root, "Items");
			UIScrollView scroll = listObject.AddComponent<UIScrollView>();
			ResearchItemGroup group = listObject.AddComponent<ResearchItemGroup>();
			Set(group, "mLayoutTable", Child<UITable>(listObject, "Table"));
			Set(group, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			Set(group, "mScrollView", scroll);
			Set(group, "mSwitchPrefab", ResearchItemPrefab());
			Set(group, "mCostPanel", costs);
			Set(group, "mResDialog", dialog);
			dialog.mResearchItemList = group;
			return root;
		}

		private static ResearchControllerV2.LabTab LabTab(TBarHelper.CATEGORY_FILTERS filter)
		{
			ResearchControllerV2.LabTab tab = new ResearchControllerV2.LabTab();
			tab.Tab = filter;
			// The tab's sprite is named after its category.
			tab.SpriteName = filter.ToString();
			return tab;
		}

		private GameObject ResearchTabPrefab()
		{
			GameObject root = mScene.Prefab("ResearchTab");
			root.AddComponent<UIWidget>();
			ResearchTab tab = root.AddComponent<ResearchTab>();
			tab.mSelected = Button(root, "Button", tab, "OnTabClicked", "selected");
			tab.mLabel = new UILabel[] { Child<UILabel>(root, "Label") };
			Set(tab, "mIcon", Child<UISprite>(root, "Icon"));
			return root;
		}

		private GameObject ResearchItemPrefab()
		{
			GameObject root = mScene.Prefab("ResearchItem");
			root.AddComponent<UIWidget>();
			ContextPathComponent path = root.AddComponent<ContextPathComponent>();
			ResearchItemV2 item = root.AddComponent<ResearchItemV2>();
			ContextLabelComponent name = Child<ContextLabelComponent>(root, "Name");
			Set(name, "SourceText", "[name]");
			Set(item, "mSelected", Button(root, "Switch", item, "OnSwitchClicked", "avail", "inprogress", "locked"));
			Set(item, "mSwitchContextPath", path);
			Set(item, "mLevel", SwitchGroup.SWITCH_GROUP.First);
			Set(item, "mScroller", root.AddComponent<UIDragScrollView>());
			return root;
		}

		// Not in an alliance: the alliance dialog's create tab, as its validator does, refuses leading blanks and takes an
		// emptied name for too short, asks nothing about it and keeps accept off; a valid name (one with a space too) and
		// tag go to the alliance manager to be checked: another alliance's (Iron Fleet, IRF) are taken and keep accept off;
		// once they are available, accept sends the base's create command with them and the description typed. The
		// alliance made, the dialog shows it, with its description.
		[Fact]
		public void AllianceCreateTabRefusesEmptyNameAndSendsValidOne()
		{
			mScene = new UiScene();
			// allianceId 0 means the player is not in an alliance, so the dialog can open at the
			// create tab.
			mScene.ServerSays("t 120 GameFeatures", "i 120 alliances 1", "t 110 PlayerInfo", "i 110 level 25", "t 160 BaseAlliance", "s 160 allianceId 0");
			Assert.True(mScene.Pump(delegate { return RootView.Inst.BaseControl.GameFeatures != null && RootView.Inst.BaseControl.GameFeatures.IsEnabled("alliances") && RootView.Inst.PlayerLevel == 25; }), "no player data");
			// OnDataReady is called directly once the pumped data is in.
			RootView.Inst.BaseControl.OnDataReady();
			mScene.CachePrefab("UIAssets/Prefabs/Alliance/Alliance.prefab", AlliancePrefab());

			RootView.Inst.SpawnAllianceDialog(AllianceDialogController.TAB_CREATE);
			AllianceCreateContent create = null;
			Assert.True(mScene.Pump(delegate { create = UnityEngine.Object.FindObjectOfType<AllianceCreateContent>(); return create != null; }), "no create tab");
			UIInput name = Get<UIInput>(create, "mName");
			UIInput tag = Get<UIInput>(create, "mTag");
			MultiStateButton accept = Get<MultiStateButton>(create, "mAccept");

			// The validator refuses leading blanks, so three spaces leave the name empty.
			name.Insert("   ");
			Assert.Equal(string.Empty, name.value);
			name.Insert("S");
			// A name typed and then emptied must count as "short", with no availability check sent
			// for it.
			name.value = string.Empty;
			tag.Insert("NP");
			// Waiting for the tag's check also gives the name's check time to go out, which makes
			// the next negative check meaningful.
			Assert.True(mScene.WaitReceived("hydra", "alliance_manager alli mngr check_tag " + Config.Inst.USER_ID + " NP"), mScene.Log);
			Assert.Equal("short", Context.Root["alliancecreate.name.state"]);
			Assert.False(mScene.Received("hydra", "alliance_manager alli mngr check_name"), mScene.Log);
			Assert.False(accept.ButtonEnabled);
			Click(accept);
			// Frames pass so that a create command, had the disabled accept sent one, would have
			// arrived.
			mScene.Frames(5);
			Assert.False(mScene.Received("base", "alli base create"), mScene.Log);

			name.value = string.Empty;
			name.Insert("Quasar Union");
			Assert.True(mScene.WaitReceived("hydra", "alliance_manager alli mngr check_name " + Config.Inst.USER_ID + " Quasar Union"), mScene.Log);
			// A name containing a space is accepted and checked as available.
			Assert.True(mScene.Pump(delegate { return accept.ButtonEnabled; }), "the name with a space was not taken as available");
			name.value = string.Empty;
			name.Insert("Iron Fleet");
			tag.value = string.Empty;
			tag.Insert("IRF");
			Assert.True(mScene.WaitReceived("hydra", "alliance_manager alli mngr check_tag " + Config.Inst.USER_ID + " IRF"), mScene.Log);
			// Iron Fleet and IRF belong to another alliance, so both come back "unavailable".
			Assert.True(mScene.Pump(delegate { return "unavailable".Equals(Context.Root["alliancecreate.name.state"]) && "unavailable".Equals(Context.Root["alliancecreate.tag.state"]); }), "Iron Fleet and IRF were not taken");
			Assert.False(accept.ButtonEnabled);
			tag.value = string.Empty;
			tag.Insert("NP");
			name.value = string.Empty;
			// The blanks around the name are not in the check or in the create command.
			name.Insert(" Nebula Pact ");
			Assert.True(mScene.WaitReceived("hydra", "alliance_manager alli mngr check_name " + Config.Inst.USER_ID + " Nebula Pact"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return accept.ButtonEnabled; }), "the checked name was not taken as available");
			Assert.Equal("available", Context.Root["alliancecreate.name.state"]);
			Get<UIInput>(create, "mDescription").Insert("Traders of the rim");
			Click(accept);
			// The create command's fields are separated by "|": name, tag, 1, then the
			// description.
			Assert.True(mScene.WaitReceived("base", "alli base create Nebula Pact|NP|1|Traders of the rim"), mScene.Log);

			// the server's answer: the new alliance, led by the player; the dialog turns to its member tabs, at the overview,
			// with the leader's requests tab
			AllianceDialogController dialog = RootView.Inst.AllianceUI;
			// After the create, the dialog moves to the overview tab.
			Assert.True(mScene.Pump(delegate { return dialog.mTabGroup.GetSelectedTab().mTabId == AllianceDialogController.TAB_OVERVIEW; }), "no overview");
			Assert.Equal("Nebula Pact", Context.Root["instances.base.BaseAlliance.current.info.name"]);
			Assert.Equal("NP", Context.Root["instances.base.BaseAlliance.current.info.tag"]);
			Assert.Equal("Traders of the rim", Context.Root["instances.base.BaseAlliance.current.info.description"]);
			// A member no longer sees the create tab, and the leader sees the requests tab.
			Assert.False(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_CREATE).gameObject.activeSelf);
			Assert.True(dialog.mTabGroup.GetTabByString(AllianceDialogController.TAB_REQUESTS).gameObject.activeSelf);
		}

		// Alliance.prefab: the dialog's tab group (create, join and the members' overview and requests); the create tab
		// builds its content from its prefab.
		private GameObject AlliancePrefab()
		{
			GameObject root = mScene.Prefab("Alliance");
			root.AddComponent<UIWidget>();
			AllianceDialogController dialog = root.AddComponent<AllianceDialogController>();
			TabGroupManager tabGroup = TabGroup(root, "Tabs", TabGroupManager.TabGroupLevel.First);
			GameObject content = Child(root, "Content");
			// All four tabs share one content container; only the create tab builds content from a
			// prefab.
			tabGroup.mTabs = new Tab[]
			{
				Tab(tabGroup, AllianceDialogController.TAB_CREATE, dialog, content, AllianceCreatePrefab()),
				Tab(tabGroup, AllianceDialogController.TAB_JOIN, dialog, content),
				Tab(tabGroup, AllianceDialogController.TAB_OVERVIEW, dialog, content),
				Tab(tabGroup, AllianceDialogController.TAB_REQUESTS, dialog, content)
			};
			dialog.mTabGroup = tabGroup;
			// TabManager holds the same group as mTabGroup.
			Set(dialog, "TabManager", tabGroup);
			Set(dialog, "BusyScreen", Child<UIWidget>(root, "Busy"));
			return root;
		}

		// The create tab's content: name, tag and description inputs with the validator, public switch, availability
		// feedback for name and tag, the low-level notice and accept.
		private GameObject AllianceCreatePrefab()
		{
			GameObject root = mScene.Prefab("AllianceCreate");
			root.AddComponent<UIWidget>();
			AllianceCreateContent create = root.AddComponent<AllianceCreateContent>();
			Set(create, "mInputValidator", root.AddComponent<AllianceInputValidator>());
			UIInput name = Input(root, "Name");
			UIInput tag = Input(root, "Tag");
			Set(create, "mName", name);
			Set(create, "mTag", tag);
			Set(create, "mDescription", Input(root, "Description"));
			Set(create, "mInputColliders", new Collider[] { name.GetComponent<Collider>(), tag.GetComponent<Collider>() });
			Set(create, "mPublic", Button(root, "Public", null, null));
			Set(create, "mAccept", Button(root, "Accept", create, "createAlliance"));
			// A short check delay, so the availability checks go out within the test's waits.
			Set(create, "mCheckDelay", 0.1f);
			Set(create, "mLevelLow", Child<UIWidget>(root, "LevelLow"));
			Set(create, "mNameFeedback", Feedback(root, "alliancecreate.name"));
			Set(create, "mTagFeedback", Feedback(root, "alliancecreate.tag"));
			return root;
		}

		internal static UIInput Input(GameObject parent, string name)
		{
			UIInput input = Child<UIInput>(parent, name);
			// The collider is what AllianceCreatePrefab's mInputColliders lists through
			// GetComponent<Collider>(), so every input made here needs one.
			input.gameObject.AddComponent<BoxCollider>();
			input.label = Child<UILabel>(input.gameObject, "Label");
			return input;
		}

		internal static AllianceInputFeedback Feedback(GameObject parent, string path)
		{
			GameObject go = Child(parent, path);
			// The object is inactive while the feedback component is added and wired, so Unity
			// runs its Awake only at SetActive(true), after its fields are set.
			go.SetActive(false);
			AllianceInputFeedback feedback = go.AddComponent<AllianceInputFeedback>();
			// The object must already carry a ContextPathComponent here, or setting its path
			// throws.
			ContextPathComponent context = go.GetComponent<ContextPathComponent>();
			context.Path = path;
			Set(feedback, "mPath", context);
			Set(feedback, "mSprite", Child<UISprite>(go, "Sprite"));
			Set(feedback, "mLabel", Child<UILabel>(go, "Label"));
			Set(feedback, "mProcessing", Child<UISprite>(go, "Processing"));
			go.SetActive(true);
			return feedback;
		}

		// The base holds two bookmarks (server data): RootView's bookmarks dialog lists them, newest first; the edit
		// button's rename dialog sends the typed name, which the server's answer gives the bookmark and its row; the
		// delete button recycles the bookmark and its row goes. A recent attackers list ("ral") that arrives while the
		// attackers tab is open shows its rows there.
		[Fact]
		public void BookmarkDialogListsRenamesDeletesAndShowsRecentAttackers()
		{
			mScene = new UiScene();
			mScene.ServerSays("t 301 Bookmark", "s 301 name Home_Sector", "i 301 mapId 200", "t 302 Bookmark", "s 302 name Ore_Field", "i 302 mapId 315");
			Assert.True(mScene.Pump(delegate { return RootView.Inst.BaseControl.FindObj("302") != null && "Ore_Field".Equals(Context.Root["instances.base.302.name"]); }), "no bookmarks in the base");
			mScene.CachePrefab("UIAssets/Prefabs/Bookmarks/Bookmarks.prefab", BookmarksPrefab());
			mScene.CachePrefab("UIAssets/Prefabs/Bookmarks/BMItemV2.prefab", BookmarkItemPrefab());
			mScene.CachePrefab("UIAssets/Prefabs/Bookmarks/RenameBM.prefab", RenamePrefab());

			RootView.Inst.SpawnBookmarksDialog();
			BookmarkPanelItem[] rows = null;
			Assert.True(mScene.Pump(delegate { rows = UnityEngine.Object.FindObjectsOfType<BookmarkPanelItem>(); return rows.Length == 2; }), "bookmarks not listed");
			// The rows are sorted by their list index because FindObjectsOfType gives no order;
			// index 0 must hold 302, the newer bookmark.
			Array.Sort(rows, (a, b) => a.Index.CompareTo(b.Index));
			Assert.Equal(new[] { "302", "301" }, Array.ConvertAll(rows, r => r.Data.Id));
			Assert.Equal(new[] { "Ore_Field", "Home_Sector" }, Array.ConvertAll(rows, r => r.GetComponentInChildren<UILabel>().text));

			Click(rows[1].transform.Find("Edit"));
			RenameBookmarkController rename = null;
			Assert.True(mScene.Pump(delegate { rename = UnityEngine.Object.FindObjectOfType<RenameBookmarkController>(); return rename != null; }), "no rename dialog");
			UIInput input = rename.GetComponentInChildren<UIInput>();
			input.value = string.Empty;
			// The typed space comes back as an underscore, both in the command and in the name the
			// server gives the bookmark.
			input.Insert("Home Base");
			Click(rename.transform.Find("Accept"));
			Assert.True(mScene.WaitReceived("base", "c 301 v,name,Home_Base"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return rows[1].GetComponentInChildren<UILabel>().text == "Home_Base"; }), "the row kept the old name");
			Assert.Equal("Home_Base", Context.Root["instances.base.301.name"]);

			Click(rows[0].transform.Find("Delete"));
			Assert.True(mScene.WaitReceived("base", "c 302 r"), mScene.Log);
			Assert.True(mScene.Pump(delegate { return UnityEngine.Object.FindObjectsOfType<BookmarkPanelItem>().Length == 1; }), "the deleted bookmark's row stayed");
			// Deleting also removes the bookmark from the base's objects.
			Assert.Null(RootView.Inst.BaseControl.FindObj("302"));

			// The attacker row's prefab is cached only now, before a list with rows arrives.
			mScene.CachePrefab("UIAssets/Prefabs/Bookmarks/RAItemV2.prefab", RecentAttackerPrefab());
			mScene.ServerSays("ral");
			// An empty "ral" leaves the list's context as an empty string, which is what this wait
			// looks for before the tab is opened.
			Assert.True(mScene.Pump(delegate { return "".Equals(Context.Root["dialog.bookmarks.recentattackers"]); }), "no recent attackers list");
			Click(UnityEngine.Object.FindObjectOfType<BookmarkDialogController>().mRecentAttackerBtn);
			mScene.ServerSays("s 501 attackerId 1002", "s 501 winnerId 1002", "s 501 winner Red_Baron", "ral 501:3");
			RecentAttPanelItem attacker = null;
			Assert.True(mScene.Pump(delegate { attacker = UnityEngine.Object.FindObjectOfType<RecentAttPanelItem>(); return attacker != null; }), "the attacker that arrived is not listed");
			Assert.Equal("501", attacker.BattleId);
			Assert.Equal("1002", attacker.PlayerId);
			// The server sends "Red_Baron"; the context holds the name with a space.
			Assert.Equal("Red Baron", Context.Root["instances.base.501.attackerName"]);
			// Opening the attackers tab removes the bookmark rows.
			Assert.Empty(UnityEngine.Object.FindObjectsOfType<BookmarkPanelItem>());
		}

		// Bookmarks.prefab: the dialog with its bookmarks / recent attackers tab buttons and the scrolled container
		// that holds the item controller.
		private GameObject BookmarksPrefab()
		{
			GameObject root = mScene.Prefab("Bookmarks");
			root.AddComponent<UIWidget>();
			BookmarkDialogController dialog = root.AddComponent<BookmarkDialogController>();
			dialog.mBookmarkBtn = Button(root, "BookmarksTab", dialog, "OnBookmarkTabClick", "TabSelected");
			dialog.mRecentAttackerBtn = Button(root, "AttackersTab", dialog, "OnRecentAttackersTabClick", "TabSelected");
			UIPanel container = Child<UIPanel>(root, "Container");
			GameObject items = Child(container.gameObject, "Items");
			items.AddComponent<BookmarkItemController>().mContainer = container;
			dialog.mBookmarkContainer = container.gameObject;
			return root;
		}

		// BMItemV2.prefab: a row bound to its bookmark's context, showing its name, with edit and delete buttons.
		private GameObject BookmarkItemPrefab()
		{
			GameObject root = mScene.Prefab("BMItem");
			root.AddComponent<UIWidget>();
			root.AddComponent<ContextPathComponent>();
			BookmarkPanelItem item = root.AddComponent<BookmarkPanelItem>();
			ContextLabelComponent name = Child<ContextLabelComponent>(root, "Name");
			Set(name, "SourceText", "[name]");
			// The rename check below expects this label to change with the bookmark's name after
			// the server's answer.
			Set(name, "DynamicBind", true);
			item.mIconBG = Child<UISprite>(root, "Icon");
			item.mTitleTween = name.gameObject.AddComponent<TweenColor>();
			item.mCoordsTween = Child<TweenColor>(root, "Coords");
			item.mBackgroundTween = item.mIconBG.gameObject.AddComponent<TweenColor>();
			Button(root, "Edit", item, "OnEditClick");
			Button(root, "Delete", item, "OnDeleteClick");
			return root;
		}

		// RAItemV2.prefab: a recent attacker's row bound to its battle, with the nemesis skulls.
		private GameObject RecentAttackerPrefab()
		{
			GameObject root = mScene.Prefab("RAItem");
			root.AddComponent<UIWidget>();
			root.AddComponent<ContextPathComponent>();
			RecentAttPanelItem item = root.AddComponent<RecentAttPanelItem>();
			item.mSkull1 = Child<UISprite>(root, "Skull1");
			item.mSkull2 = Child<UISprite>(root, "Skull2");
			item.mSkull3 = Child<UISprite>(root, "Skull3");
			item.mSkull4 = Child<UISprite>(root, "Skull4");
			item.mSkull5 = Child<UISprite>(root, "Skull5");
			return root;
		}

		// RenameBM.prefab: the name input (its label is the text the dialog reads), the flag colours and accept.
		private GameObject RenamePrefab()
		{
			GameObject root = mScene.Prefab("RenameBM");
			root.AddComponent<UIWidget>();
			RenameBookmarkController rename = root.AddComponent<RenameBookmarkController>();
			rename.mBookmarkNameInput = Child<UIInput>(root, "NameInput");
			rename.mUILabel = Child<UILabel>(rename.mBookmarkNameInput.gameObject, "Label");
			// The input's label is the one the dialog reads its text from.
			rename.mBookmarkNameInput.label = rename.mUILabel;
			rename.mGrey = Child<UISprite>(root, "Grey");
			rename.mBlue = Child<UISprite>(root, "Blue");
			rename.mGold = Child<UISprite>(root, "Gold");
			rename.mTeal = Child<UISprite>(root, "Teal");
			rename.mRed = Child<UISprite>(root, "Red");
			Button(root, "Accept", rename, "OnAcceptChangeClick");
			return root;
		}
	}
}
