using System;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.AccordionList;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.CustomerSupport;
using Game.UIControllers.CustomerSupport.Data;
using Game.UIControllers.Missions;
using Game.UIControllers.PlayerSettingsDialog;
using Game.UIControllers.PlayerSettingsDialog.Components.Feed;
using Game.UIControllers.PlayerSettingsDialog.Components.Missions;
using Game.UIControllers.PlayerSettingsDialog.Components.Profile;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings;
using Game.UIControllers.WhatsNew;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;
using static Game.Tests.UiScene;

namespace Game.Tests
{
	// The player's own dialogs from their entries, in the game booted as the Player boots it (BootTests) with the
	// server's answers (stubs/Server/data/services.txt): What's new, the player settings with their tabs, the control
	// settings, the missions and customer support; the prefabs they load built here as they hold them.
	[Collection("Engine")]
	public class SettingsDialogTests : IDisposable
	{
		// the frames a step of these tests waits at the most
		private const int WAIT = 300;

		private readonly BootedGame mGame;

		public SettingsDialogTests()
		{
			mGame = new BootedGame();
			WhatsNewPrefab(mGame.Prefabs);
			PopupPrefabs(mGame.Prefabs, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", "UIAssets/Prefabs/UI/Popups/ErrorPopupDialog.prefab");
		}

		public void Dispose()
		{
			mGame.Dispose();
		}

		// The boot opens What's new with the newest note (2), which has no newer one: next does nothing. Previous asks the
		// framework for note 1, the oldest; next goes back to note 2, kept from the first answer.
		[Fact]
		public void WhatsNewOpensWithTheNewestNoteAndPagesBack()
		{
			Assert.True(mGame.Boot(BaseViewUp), "no base view");
			WhatsNewController notes = OpenDialog<WhatsNewController>(null, WAIT);
			Context page = Context.Root.Get("dialog.whatsnew");
			Assert.Equal("Sector wars", page["name"]);
			Assert.Equal("Alliances can now hold planets.", page["body"]);
			Assert.False(notes.mBtnNext.ButtonEnabled);
			Assert.True(notes.mBtnPrev.ButtonEnabled);

			// (its button is off; the controller's own check)
			notes.OnNextClick();
			Click(notes.mBtnPrev);
			Assert.True(Until(delegate { return (string)page["name"] == "Repair yards"; }, WAIT), mGame.Log);
			Assert.Equal(2, mGame.Count("framework: ", "GET releasenotes"));
			Assert.True(notes.mBtnNext.ButtonEnabled);
			Assert.False(notes.mBtnPrev.ButtonEnabled);
			Click(notes.mBtnNext);
			Assert.Equal("Sector wars", page["name"]);
			Assert.Equal(2, mGame.Count("framework: ", "GET releasenotes"));
		}

		// The HUD's settings (RootView.SpawnPlayerSettings) open the profile: the player's name and experience from the
		// base's PlayerInfo, the nemesis and the player beaten from the base's battle results. A name with a leading
		// space is refused with an error and the name comes back; another, confirmed (the first change is free, the next
		// costs coins), becomes the player's name. The feed lists the base's two persistent events, newest first, and a battle
		// report that arrives (the raid the player lost, under the player's name). The
		// settings show the notification switches from the framework's settings; one switched off is saved back when the
		// tab closes, another when the dialog closes. The missions tab lists the three missions the base offers.
		[Fact]
		public void PlayerSettingsShowTheProfileFeedSettingsAndMissions()
		{
			PlayerSettingsPrefabs();
			mGame.BootToBase(WAIT);

			RootView.Inst.SpawnPlayerSettings(string.Empty);
			PlayerSettingsDialog dialog = OpenDialog<PlayerSettingsDialog>(null, WAIT);
			PlayerProfileContent profile = null;
			Assert.True(Until(delegate { return (profile = dialog.GetComponentInChildren<PlayerProfileContent>()) != null; }, WAIT), "no profile");
			Frames(2);
			UIInput name = Get<UIInput>(profile, "mNameLabel");
			Assert.Equal("Commander", name.value);
			Assert.Equal("XP to the next level", Get<UILabel>(profile, "mToNextLevelLevelLabel").text);
			TotalBattleResult nemesis = Get<TotalBattleResult>(profile, "mNemesis"), dominating = Get<TotalBattleResult>(profile, "mDominating");
			Assert.Equal(new[] { "Red Baron", "1 attacks" }, new[] { nemesis.mOpponentName.text, nemesis.mTotalSuccessfulAttacks.text });
			Assert.Equal(new[] { "Raiders", "1 wins" }, new[] { dominating.mOpponentName.text, dominating.mTotalSuccessfulAttacks.text });
			name.value = " Commander";
			Click(Get<NameChangeButton>(profile, "mNameChangeButton").Button);
			GenericPopupDialogController error = OpenDialog<GenericPopupDialogController>(null, WAIT);
			Assert.Equal("That name cannot be used.", error.ContentLabel.GetComponent<UILabel>().text);
			Click(PopupButton(error, "fail"));
			Assert.Equal("Commander", name.value);
			name.value = "Nova Prime";
			Click(Get<NameChangeButton>(profile, "mNameChangeButton").Button);
			GenericPopupDialogController confirm = OpenDialog<GenericPopupDialogController>(error, WAIT);
			Assert.Equal("Your first name change is free.", confirm.ContentLabel.GetComponent<UILabel>().text);
			SimpleButton change = UiScene.PopupButton(confirm, "change");
			Assert.Equal("Free", change.LabelComponent.GetComponent<UILabel>().text);
			Click(change.Button);
			Assert.True(Until(delegate { return RootView.Inst.BaseControl.PlayerInfo.PlayerNameForDisplay == "Nova Prime"; }, WAIT), mGame.Log);
			Assert.Contains("base: cn Nova_Prime", mGame.Server.ReceivedMessages);
			Assert.Equal("Nova Prime", Get<NameChangeButton>(profile, "mNameChangeButton").mNameChangeLabel.text);
			// the next change costs the PlayerInfo's coins
			name.value = "Nova";
			Click(Get<NameChangeButton>(profile, "mNameChangeButton").Button);
			confirm = OpenDialog<GenericPopupDialogController>(confirm, WAIT);
			Assert.Equal("Changing your name costs coins.", confirm.ContentLabel.GetComponent<UILabel>().text);
			Assert.Equal("100", UiScene.PopupButton(confirm, "change").LabelComponent.GetComponent<UILabel>().text);
			Click(PopupButton(confirm, "cancel"));

			OpenTab(dialog, "feed");
			FeedItem[] feed = null;
			Assert.True(Until(delegate { return (feed = dialog.mFeed.GetComponentsInChildren<FeedItem>()).Length == 2; }, WAIT), "no feed");
			Array.Sort(feed, (a, b) => b.transform.localPosition.y.CompareTo(a.transform.localPosition.y));
			Assert.Equal(new[] { "Ore Mine is now level II.", "Defense Turret is built." }, Array.ConvertAll(feed, f => f.mMessage.GetComponent<UILabel>().text));
			mGame.Server.SendBaseMessage("vp 1700007200000 1 | 501 bxr 501");
			Assert.True(Until(delegate { return (feed = dialog.mFeed.GetComponentsInChildren<FeedItem>()).Length == 3; }, WAIT), "no battle report in the feed");
			Assert.Contains("Defeat Commander lost the battle.", Array.ConvertAll(feed, f => f.mMessage.GetComponent<UILabel>().text));

			OpenTab(dialog, "settings");
			PlayerSettingsContent settings = dialog.GetComponentInChildren<PlayerSettingsContent>();
			Assert.All(settings.mSettings, s => Assert.True(s.Switch.Selected, s.SettingKey));
			Assert.False(settings.mTurnOffAllNotifications.Selected);
			Click(Array.Find(settings.mSettings, s => s.SettingKey == "research").Switch);
			OpenTab(dialog, "missions");
			Assert.True(Until(delegate { return mGame.Count("framework: ", "PUT player/settings") == 1; }, WAIT), mGame.Log);
			string saved = Array.Find(mGame.Server.ReceivedMessages, m => m.Contains("PUT player/settings"));
			Assert.Contains("\"research\":false", saved);
			Assert.Contains("\"news\":true", saved);

			Assert.Equal(new[] { "Build a turret", "Mine ore", "Repair your fleet" }, MissionNames(Missions(dialog, 3)));

			OpenTab(dialog, "settings");
			Click(Array.Find(dialog.GetComponentInChildren<PlayerSettingsContent>().mSettings, s => s.SettingKey == "news").Switch);
			dialog.Close();
			Assert.True(Until(delegate { return mGame.Count("framework: ", "\"news\":false") == 1; }, WAIT), "the change was not saved on close; the server received: " + mGame.Log);
		}

		// The HUD's missions (RootView.SpawnMissionsDialog) list the base's three missions. The fleet mission is complete:
		// its claim takes it off the list. The ore mission's reward overflows the storage: the server warns, and the player
		// keeps it for later, then claims it anyway: the ore storage fills. The turret mission completes (the base's event
		// "mis"): the client tells the server it has seen it, and it can be claimed.
		[Fact]
		public void MissionsDialogClaimsMissionsAndSeesOneComplete()
		{
			MissionsPrefab();
			mGame.BootToBase(WAIT);

			RootView.Inst.SpawnMissionsDialog(string.Empty);
			MissionsDialogController dialog = OpenDialog<MissionsDialogController>(null, WAIT);
			Assert.Equal(new[] { "Build a turret", "Mine ore", "Repair your fleet" }, MissionNames(Missions(dialog, 3)));
			Click(ClaimButton(dialog, "MIS_Fleet1"));
			Assert.True(Until(delegate { return mGame.Count("base: ", "c 105 cl,MIS_Fleet1,0") == 1; }, WAIT), mGame.Log);
			Assert.Equal(new[] { "Build a turret", "Mine ore" }, MissionNames(Missions(dialog, 2)));

			Click(ClaimButton(dialog, "MIS_Ore1"));
			GenericPopupDialogController warning = OpenDialog<GenericPopupDialogController>(null, WAIT);
			Assert.Equal("Your storage cannot hold the whole reward, so some will be lost. Collect it anyway?", warning.ContentLabel.GetComponent<UILabel>().text);
			Click(PopupButton(warning, "no"));
			Frames(10);
			Assert.Equal(0, mGame.Count("base: ", "c 105 cl,MIS_Ore1,1"));
			Assert.Equal(2, Missions(dialog, 2).Length);
			// claimed anyway, its reward fills the ore storage
			Click(ClaimButton(dialog, "MIS_Ore1"));
			Click(PopupButton(OpenDialog<GenericPopupDialogController>(warning, WAIT), "yes"));
			Assert.True(Until(delegate { return 1000.Equals(Context.Root["instances.base.Ore.cur"]); }, WAIT), mGame.Log);
			Assert.Equal(new[] { "Build a turret" }, MissionNames(Missions(dialog, 1)));

			mGame.Server.SendBaseMessage("s 105 MIS_Build1.state complete");
			mGame.Server.SendBaseMessage("v -1 mis MIS_Build1");
			Assert.True(Until(delegate { return mGame.Count("base: ", "c 105 se,MIS_Build1") == 1; }, WAIT), mGame.Log);
			Assert.Contains("MIS_Build1", RootView.Inst.BaseControl.FindFirstObj<MissionsController>().CompletedMissionIds);
			Click(ClaimButton(dialog, "MIS_Build1"));
			Assert.True(Until(delegate { return mGame.Count("base: ", "c 105 cl,MIS_Build1,0") == 1; }, WAIT), mGame.Log);
			Missions(dialog, 0);
		}

		// The settings tab opened from the entry (RootView.SpawnPlayerSettings("settings")): its control scheme row shows
		// the tablet's scheme (hybrid) and opens the control settings, which list its three schemes, the current one chosen.
		// Choosing another sets it and keeps it in the client settings; the row shows it once the popup closes.
		[Fact]
		public void ControlSettingsChangeTheControlScheme()
		{
			PlayerSettingsPrefabs();
			ControlsPrefab();
			mGame.BootToBase(WAIT);

			RootView.Inst.SpawnPlayerSettings("settings");
			PlayerSettingsContent settings = SettingsTab();
			PlayerSettingsButton controls = settings.GetComponentInChildren<PlayerSettingsButton>();
			UILabel scheme = Get<UILabel>(controls, "mSettingLabel");
			Assert.Equal("Hybrid", scheme.text);
			Click(controls);
			ControlsSettings popup = OpenDialog<ControlsSettings>(null, WAIT);
			RadioButton[] choices = null;
			Assert.True(Until(delegate { return (choices = popup.GetComponentsInChildren<RadioButton>()).Length == 3; }, WAIT), "no schemes");
			Assert.Equal(new[] { "Drag", "Tap", "Hybrid" }, Array.ConvertAll(choices, c => Get<UILabel>(c, "mHeading").text));
			Assert.True(choices[2].Button.Selected);

			Click(Get<UIEventTrigger>(choices[1], "mEvent"));
			Assert.Equal((int)GameInputMap.Scheme.Mobile_Tap, InputMap.GetCurrentScheme().schemeId);
			Assert.False(choices[2].Button.Selected);
			popup.Close();
			Assert.Equal("Tap", scheme.text);
			string keybind;
			Assert.True(ClientSettingsManager.Inst.TryGetSetting("interface.keybind", out keybind));
			Assert.Equal("mTap", keybind);
		}

		// The settings' support button opens the support form, the email from the framework's settings (none). Sent
		// without an email, then without a category, it says what is missing. With the email and a category picked in the
		// category popup, the report is posted to the support address, which takes it: the form says so and is cleared.
		[Fact]
		public void CustomerSupportPostsAReport()
		{
			PlayerSettingsPrefabs();
			SupportPrefabs();
			mGame.BootToBase(WAIT);
			Config.Inst.SUPPORT_API_URL = "http://127.0.0.1:" + mGame.Server.MaintenancePort + "/support";

			RootView.Inst.SpawnPlayerSettings("settings");
			Click(SettingsTab().transform.Find("Table/Support").GetComponent<MultiStateButton>());
			CustomerSupportDialogController form = OpenDialog<CustomerSupportDialogController>(null, WAIT);
			UIInput email = Get<UIInput>(form, "EmailLabel");
			UIInput subject = Get<UIInput>(form, "SubjectLabel");
			UIInput description = Get<UIInput>(form, "DescriptionLabel");
			MultiStateButton send = form.transform.Find("Send").GetComponent<MultiStateButton>();
			Assert.Equal(string.Empty, email.value);
			subject.value = "Lost fleet";
			description.value = "My fleet did not come home.";
			Assert.Equal("Please enter your email.", NextPopupText(send));
			email.value = "commander@example.com";
			Assert.Equal("Please choose a category.", NextPopupText(send));

			Click(form.transform.Find("Category").GetComponent<MultiStateButton>());
			CustomerSupportCategoryPopupController categories = OpenDialog<CustomerSupportCategoryPopupController>(null, WAIT);
			RadioButton[] choices = null;
			Assert.True(Until(delegate { return (choices = categories.GetComponentsInChildren<RadioButton>()).Length == 2; }, WAIT), "no categories");
			Click(Get<UIEventTrigger>(Array.Find(choices, c => c.Identifier == "gameplay"), "mEvent"));
			Assert.Equal("Gameplay", Get<UILabel>(form, "CategoryLabel").text);
			Assert.Equal("Your message was sent.", NextPopupText(send));
			string report = Array.Find(mGame.Server.ReceivedMessages, m => m.StartsWith("http: POST /support", StringComparison.Ordinal));
			Assert.Contains("\"email\":\"commander@example.com\"", report);
			Assert.Contains("\"category\":\"gameplay\"", report);
			Assert.Contains("\"description\":\"My fleet did not come home.\"", report);
			Assert.Equal(string.Empty, subject.value);
			Assert.Equal(string.Empty, description.value);
		}

		// ---- the player's clicks ----

		// A click on a tab of the dialog, a while after the last (two clicks in 0.4 s are a double click).
		private static void OpenTab(PlayerSettingsDialog dialog, string id)
		{
			Frames(15);
			Click(dialog.mTabGroup.GetTabByString(id).mSelected);
			Frames(2);
		}

		private static MultiStateButton PopupButton(GenericPopupDialogController popup, string id)
		{
			SimpleButton button = Array.Find(popup.GetComponentsInChildren<SimpleButton>(true), b => b.Button.name == id);
			return button.Button;
		}

		// The settings tab's content, once the dialog shows it.
		private static PlayerSettingsContent SettingsTab()
		{
			PlayerSettingsContent settings = null;
			Assert.True(Until(delegate { return (settings = UnityEngine.Object.FindObjectOfType<PlayerSettingsContent>()) != null; }, WAIT), "no settings tab");
			Frames(2);
			return settings;
		}

		// The popup a click on the button brings up: its text; its ok closes it.
		private static string NextPopupText(MultiStateButton button)
		{
			Click(button);
			GenericPopupDialogController popup = OpenDialog<GenericPopupDialogController>(null, WAIT);
			string text = popup.ContentLabel.GetComponent<UILabel>().text;
			Click(PopupButton(popup, "ok"));
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>() == null; }, WAIT), "the popup stayed");
			return text;
		}

		// The missions listed in the dialog, once there are count.
		private static AccordionListMission[] Missions(DialogController dialog, int count)
		{
			AccordionListMission[] missions = null;
			Assert.True(Until(delegate { return (missions = dialog.GetComponentsInChildren<AccordionListMission>()).Length == count; }, WAIT), "missions listed: " + (missions == null ? 0 : missions.Length));
			// (their labels bind on the next frames)
			Frames(2);
			return missions;
		}

		private static string[] MissionNames(AccordionListMission[] missions)
		{
			string[] names = Array.ConvertAll(missions, m => m.transform.Find("Name").GetComponent<UILabel>().text);
			Array.Sort(names, StringComparer.Ordinal);
			return names;
		}

		// The claim button of a mission, in its details that a tap on the mission opens.
		private static MultiStateButton ClaimButton(DialogController dialog, string mission)
		{
			AccordionListMission item = Array.Find(dialog.GetComponentsInChildren<AccordionListMission>(), m => m.RawName == mission);
			if (!item.IsOpen)
			{
				Click(item.mMenuItemButton);
			}
			Assert.True(Until(delegate { return item.mContent.gameObject.activeInHierarchy; }, WAIT), "the details of " + mission + " did not open");
			return item.mContent.transform.Find("Claim").GetComponent<MultiStateButton>();
		}

		// ---- prefabs, shaped as the game's ----

		// PlayerSettings.prefab: the tab group over the content (profile, feed, settings, missions), the feed list placed
		// in it as the feed tab's content, the scroll bar; and the feed's item prefab.
		private void PlayerSettingsPrefabs()
		{
			GameObject root = mGame.Prefab("PlayerSettings");
			root.AddComponent<UIPanel>();
			PlayerSettingsDialog dialog = root.AddComponent<PlayerSettingsDialog>();
			dialog.IsDismissable = true;
			dialog.mScrollbar = Child<UIScrollBar>(root, "Scrollbar");
			GameObject content = Child(root, "Content");
			dialog.mFeed = Child(content, "Feed");
			dialog.mFeed.SetActive(false);
			PlayerFeedController feed = dialog.mFeed.AddComponent<PlayerFeedController>();
			feed.mFeedRoot = Child(dialog.mFeed, "Items");
			Set(feed, "mFeedUnavailableWarning", Child(dialog.mFeed, "Unavailable"));
			GameObject linking = Child(root, "AccountLinking");
			linking.SetActive(false);
			Set(dialog, "mAccountLinkingButton", linking);
			dialog.mTabGroup = TabGroup(root, "Tabs", TabGroupManager.TabGroupLevel.First);
			dialog.mTabGroup.mSelectDefaultTab = false;
			dialog.mTabGroup.mTabs = new Tab[]
			{
				Tab(dialog.mTabGroup, "profile", dialog, content, ProfilePrefab()),
				Tab(dialog.mTabGroup, "feed", dialog, content),
				Tab(dialog.mTabGroup, "settings", dialog, content, SettingsPrefab()),
				Tab(dialog.mTabGroup, "missions", dialog, content, MissionsContent(mGame.Prefab("MissionsContent"), null))
			};
			dialog.mTabGroup.mTabs[1].mTabContent = dialog.mFeed;
			Resources.AddAsset("UIAssets/Prefabs/PlayerSettingsDialog/PlayerSettings.prefab", root);

			GameObject item = mGame.Prefab("PlayerFeedItem");
			item.AddComponent<UIWidget>();
			FeedItem feedItem = item.AddComponent<FeedItem>();
			feedItem.mMessage = Child<UILabel>(item, "Message").gameObject;
			feedItem.mTimeStamp = Child<UILabel>(item, "Time").gameObject;
			feedItem.mTweenContainer = item.GetComponent<UIWidget>();
			feedItem.mTweenAlpha = item.AddComponent<TweenAlpha>();
			feedItem.mIcon = Child<UISprite>(item, "Icon");
			feedItem.mIcons = new FeedItem.StateIcons[] { new FeedItem.StateIcons { State = "Default", SpriteName = "feed_default" }, new FeedItem.StateIcons { State = "Building", SpriteName = "feed_building" } };
			Resources.AddAsset("UIAssets/Prefabs/UI/Dialogs/PlayerSettings/PlayerFeedItem.prefab", item);
		}

		// The profile tab: the name (with its change button), the experience, the ranks, the nemesis and domination panels,
		// the relocation button.
		private GameObject ProfilePrefab()
		{
			GameObject root = mGame.Prefab("ProfileContent");
			root.AddComponent<UIWidget>();
			PlayerProfileContent profile = root.AddComponent<PlayerProfileContent>();
			UIInput name = Child<UIInput>(root, "Name");
			Set(profile, "mNameLabel", name);
			NameChangeButton change = Button(root, "ChangeName", profile, "OnNameChangedClicked").gameObject.AddComponent<NameChangeButton>();
			change.Button = change.GetComponent<MultiStateButton>();
			change.mInput = name;
			change.mNameChangeLabel = name.gameObject.AddComponent<UILabel>();
			Set(profile, "mNameChangeButton", change);
			ContextPathComponent info = root.AddComponent<ContextPathComponent>();
			info.Path = "instances.base.PlayerInfo";
			Set(profile, "mContextPathC", info);
			Set(profile, "mToNextLevelLevelLabel", Child<UILabel>(root, "Experience"));
			Set(profile, "mPlanetRank", Child<UILabel>(root, "PlanetRank"));
			Set(profile, "mSectorRank", Child<UILabel>(root, "SectorRank"));
			Set(profile, "mNemesis", BattleResultPanel(root, "Nemesis"));
			Set(profile, "mDominating", BattleResultPanel(root, "Dominating"));
			Set(profile, "mRelocateButton", Button(root, "Relocate", profile, "OnRelocateClick"));
			return root;
		}

		private static TotalBattleResult BattleResultPanel(GameObject parent, string name)
		{
			TotalBattleResult panel = Child<TotalBattleResult>(parent, name);
			panel.mOpponentName = Child<UILabel>(panel.gameObject, "Name");
			panel.mOpponentId = Child<UILabel>(panel.gameObject, "Id");
			panel.mTotalSuccessfulAttacks = Child<UILabel>(panel.gameObject, "Attacks");
			panel.mNoOpponent = Child<UILabel>(panel.gameObject, "None");
			return panel;
		}

		// The settings tab: the email, the notification switches (each row named for its setting) and the switch that turns
		// them all off, the control scheme row (which opens the control settings), the logout row and customer support.
		private GameObject SettingsPrefab()
		{
			GameObject root = mGame.Prefab("SettingsContent");
			root.AddComponent<UIWidget>();
			PlayerSettingsContent settings = root.AddComponent<PlayerSettingsContent>();
			UITable table = Child<UITable>(root, "Table");
			Set(settings, "SettingsTable", table);
			settings.mEmailLabel = Child<UIInput>(table.gameObject, "Email");
			string[] keys = { "news", "baseattack", "research" };
			settings.mSettings = new NotificationSettingsButton[keys.Length];
			for (int i = 0; i < keys.Length; i++)
			{
				NotificationSettingsButton row = Child<NotificationSettingsButton>(table.gameObject, keys[i]);
				Set(row, "mSetting", Enum.Parse(typeof(NotificationSettingsButton.NotificationSettingType), keys[i]));
				Set(row, "mSettingSwitch", Switch(row.gameObject, "Switch", null, null));
				settings.mSettings[i] = row;
			}
			settings.mTurnOffAllNotifications = Switch(table.gameObject, "AllOff", settings, "SwitchAllNotifications");
			GameObject controls = Child(table.gameObject, "Controls");
			controls.AddComponent<BoxCollider>();
			PlayerSettingsButton keybind = controls.AddComponent<PlayerSettingsButton>();
			Set(keybind, "mSetting", PlayerSettingsButton.PLAYER_SETTINGS.keybind);
			Set(keybind, "mSettingLabel", Child<UILabel>(controls, "Scheme"));
			GameObject logout = Child(table.gameObject, "Logout");
			Button(logout, "LogoutButton", settings, "OnLogoutButtonClicked");
			logout.SetActive(false);
			Set(settings, "AccountLogoutRow", logout);
			Button(table.gameObject, "Support", settings, "OnCustomerSupportButtonClicked");
			return root;
		}

		private static MultiStateButton Switch(GameObject parent, string name, MonoBehaviour target, string method)
		{
			MultiStateButton button = Button(parent, name, target, method, "selected");
			Set(button, "isSwitch", true);
			Set(button, "isToggle", true);
			return button;
		}

		// MissionsDialog.prefab: the missions list in the dialog.
		private void MissionsPrefab()
		{
			GameObject root = mGame.Prefab("MissionsDialog");
			root.AddComponent<UIPanel>();
			MissionsDialogController dialog = root.AddComponent<MissionsDialogController>();
			dialog.IsDismissable = true;
			MissionsContent(Child(root, "Missions"), dialog);
			Resources.AddAsset("UIAssets/Prefabs/Missions/MissionsDialog.prefab", root);
		}

		// The missions list (the settings' missions tab, the missions dialog's content) on root: an accordion item per
		// mission, with its name, its objectives and its claim button.
		private GameObject MissionsContent(GameObject root, DialogController dialog)
		{
			GameObject item = mGame.Prefab("MissionItem");
			item.AddComponent<UIWidget>();
			AccordionListMission mission = item.AddComponent<AccordionListMission>();
			mission.mContextPath = item.AddComponent<ContextPathComponent>();
			Set(Child<ContextLabelComponent>(item, "Name"), "SourceText", "[type.name]");
			mission.mMenuItemButton = Button(item, "Header", mission, "OnListItemClicked", "selected");
			mission.mBGTweener = Child<TweenHeight>(item, "Background");
			mission.mBGTweener.gameObject.SetActive(false);
			mission.mContent = Child<AccordionListItemContent>(item, "Details");
			mission.mContent.gameObject.AddComponent<UIWidget>();
			mission.mContent.mAlphaTween = mission.mContent.gameObject.AddComponent<TweenAlpha>();
			mission.mContent.gameObject.SetActive(false);
			Set(mission, "mObjectivesDesc", Child<UILabel>(mission.mContent.gameObject, "Objectives").gameObject);
			Set(mission, "mObjectivesDescWProgress", Child<UILabel>(mission.mContent.gameObject, "Progress").gameObject);
			Button(mission.mContent.gameObject, "Claim", mission, "MissionClaimButtonClicked");

			root.AddComponent<UIWidget>();
			PlayerMissionsContent content = root.AddComponent<PlayerMissionsContent>();
			content.mDialogController = dialog;
			MissionsListManager list = Child<MissionsListManager>(root, "List");
			list.mListItemPrefab = item;
			list.mListItemTable = Child<UITable>(list.gameObject, "Table");
			list.mListScroller = list.gameObject.AddComponent<UIScrollView>();
			Set(content, "mMissionsList", list);
			return root;
		}
		// A radio button of a radio list (its heading, its switch, its click trigger).
		private GameObject RadioPrefab()
		{
			GameObject radio = mGame.Prefab("RadioButton");
			RadioButton button = radio.AddComponent<RadioButton>();
			Set(button, "mHeading", Child<UILabel>(radio, "Heading"));
			Set(button, "mButton", Button(radio, "Button", null, null, "selected"));
			Set(button, "mEvent", radio.AddComponent<UIEventTrigger>());
			return radio;
		}

		// ControlSettingsPopup.prefab: the radio list of control schemes.
		private void ControlsPrefab()
		{
			GameObject root = mGame.Prefab("ControlSettingsPopup");
			root.AddComponent<UIPanel>();
			ControlsSettings popup = root.AddComponent<ControlsSettings>();
			popup.IsDismissable = true;
			ControlsRadioListButtons list = Child<ControlsRadioListButtons>(root, "Schemes");
			Set(list, "RadioPrefab", RadioPrefab());
			Set(list, "LayoutTable", Child<UITable>(list.gameObject, "Table"));
			Set(popup, "mRadioButtonList", list);
			Resources.AddAsset("UIAssets/Prefabs/PlayerSettingsDialog/ControlSettingsPopup.prefab", root);
		}

		// CustomerSupportForm.prefab: the category (none chosen yet) with its button, the email, subject and description
		// inputs with their watermarks, the send button and the waiting panel; CSCategoryPopup.prefab: the categories.
		private void SupportPrefabs()
		{
			GameObject root = mGame.Prefab("CustomerSupportForm");
			root.AddComponent<UIPanel>();
			GameObject normal = Child(root, "Form");
			GameObject waiting = Child(root, "Sending");
			waiting.SetActive(false);
			CustomerSupportDialogController form = root.AddComponent<CustomerSupportDialogController>();
			form.IsDismissable = true;
			Set(form, "CategoryLabel", Child<UILabel>(normal, "Category"));
			Set(form, "CurrentSupportCategory", new CSSupportCategory { DisplayName = "Choose a category" });
			Set(form, "EmailLabel", Child<UIInput>(normal, "Email"));
			Set(form, "EmailWatermark", "Your email");
			Set(form, "SubjectLabel", Child<UIInput>(normal, "Subject"));
			Set(form, "SubjectWatermark", "Subject");
			Set(form, "DescriptionLabel", Child<UIInput>(normal, "Description"));
			Set(form, "DescriptionWatermark", "What happened?");
			Set(form, "RootWaitState", new[] { waiting });
			Set(form, "RootNormalState", new[] { normal });
			Button(root, "Category", form, "ShowCategoryPopup");
			Button(root, "Send", form, "OnSendSupportRequestClick");
			Resources.AddAsset("UIAssets/Prefabs/CustomerSupport/CustomerSupportForm.prefab", root);

			GameObject popupRoot = mGame.Prefab("CSCategoryPopup");
			popupRoot.AddComponent<UIPanel>();
			CustomerSupportCategoryPopupController popup = popupRoot.AddComponent<CustomerSupportCategoryPopupController>();
			popup.IsDismissable = true;
			RadioButtonList list = Child<RadioButtonList>(popupRoot, "Categories");
			Set(list, "RadioPrefab", RadioPrefab());
			Set(list, "LayoutTable", Child<UITable>(list.gameObject, "Table"));
			Set(popup, "RadioButtons", list);
			Set(popup, "Categories", new[] { new CSSupportCategory { DisplayName = "Gameplay", SupportCode = "gameplay" }, new CSSupportCategory { DisplayName = "Billing", SupportCode = "billing" } });
			Resources.AddAsset("UIAssets/Prefabs/CustomerSupport/CSCategoryPopup.prefab", popupRoot);
		}
	}
}
