using System;
using Game.Controllers;
using Game.Controllers.Fleet;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.WhatsNew;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Core.Process;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;

namespace Game.Tests
{
	// The data context is global: one at a time.
	[Collection("Engine")]
	public class MetaModelTests : IDisposable
	{
		/// <summary>
		/// Every context these tests write sits under this root, so that Dispose can clear it all
		/// before the next test in the collection runs.
		/// </summary>
		private const string ROOT = "test.meta";

		/// <summary>
		/// Counts the done callback's calls, so the test can check that the end fires it exactly
		/// once.
		/// </summary>
		private class Listener : Disposable
		{
			public int Done;

			public void OnDone()
			{
				Done++;
			}
		}

		private BootedGame mGame;

		public void Dispose()
		{
			// This runs for every test, including those that never boot a game.
			Context.Root.ClearData(ROOT);
			// Only the fleet test creates a game.
			if (mGame != null)
			{
				mGame.Dispose();
			}
		}

		// A bar of 4 segments over 10 s: the context shows whole segments only, and the end fills it.
		[Fact]
		public void DiscreteProgressWritesWholeSteps()
		{
			Context context = Context.Root.Get(ROOT + ".timer");
			Listener listener = new Listener();
			DiscreteProgressProcess process = new DiscreteProgressProcess();
			// The arguments are 10 s and 4 segments. The context holds whole segments only: after
			// 3 s the bar is at 3/10 = 0.3, which shows as 1 of 4 (0.25), and after 6 s it is at
			// 0.6, which shows as 2 of 4 (0.5).
			process.Init(Call.Make(listener.OnDone), 10f, 0f, context, 4);

			Assert.Equal(4, (int)context["steps"]);
			Assert.Equal(0, (int)context["step"]);
			Assert.Equal(0f, (float)context["cur"]);

			// OnUpdate returns false while the time has not run out.
			Assert.False(process.OnUpdate(3f));
			Assert.Equal(1, (int)context["step"]);
			Assert.Equal(0.25f, (float)context["cur"]);

			Assert.False(process.OnUpdate(3f));
			Assert.Equal(2, (int)context["step"]);
			Assert.Equal(0.5f, (float)context["cur"]);

			// Ten more seconds bring the total to 16 s, past the 10 s, so OnUpdate reports the
			// end. The full bar and the callback are checked only after OnDone.
			Assert.True(process.OnUpdate(10f));
			process.OnDone();
			Assert.Equal(4, (int)context["step"]);
			Assert.Equal(1f, (float)context["cur"]);
			Assert.Equal(1, listener.Done);
		}

		// The alliance manager's "full" answer = the basic facts + the description, as the info popup binds them.
		[Fact]
		public void AllianceInfoFullWritesBasicAndExtra()
		{
			Context context = Context.Root.Get(ROOT + ".info");
			// The popup's fields exist in the context before any alliance is written.
			AllianceInfoFull.WriteDefaultsToContext(context);
			Assert.Equal(string.Empty, (string)context["name"]);
			Assert.Equal(string.Empty, (string)context["description"]);

			// The description is written with its '|' kept as it is.
			AllianceInfoFull info = new AllianceInfoFull("Wolves", "WLF", true, 1400000000, 12, 3, "We hunt|at night");
			info.WriteToContext(context);

			Assert.True(info.mBasic.mPublic);
			Assert.Equal(3, info.mBasic.mRank);
			Assert.Equal("Wolves", (string)context["name"]);
			Assert.Equal("WLF", (string)context["tag"]);
			// The bool is stored in the context as an int.
			Assert.Equal(1, (int)context["public"]);
			Assert.Equal(12, (int)context["members"]);
			Assert.Equal(3, (int)context["rank"]);
			Assert.Equal("We hunt|at night", (string)context["description"]);
		}

		// The player's fleets as the Player boots: the base's two fleets (proxy fleets) are out on the home planet, so the
		// fleet manager joins that map and each proxy takes its meta fleet. Fleet 109 ordered to escort (its menu's Escort,
		// then the fleet to escort): another player's fleet is refused with the warning and nothing is sent; fleet 108 is
		// escorted as the server answers, both proxies showing the escort group, until the escort is disbanded; so it is
		// again by Escort in 108's own menu while 109 is selected. Fleet 108
		// recalled leaves the map and docks; 109 stays out.
		[Fact]
		public void TheFleetManagerJoinsTheBasesFleetsToTheirMetaFleetsAndEscorts()
		{
			mGame = new BootedGame();
			UiScene.PopupPrefabs(mGame.Prefabs);
			UiScene.WhatsNewPrefab(mGame.Prefabs);
			Assert.True(mGame.Boot(delegate { return RootView.Inst.CurrentView is BaseView; }), "no base view");
			// the boot's What's new, closed as the player closes it
			CloseWhatsNew();
			ProxyFleet first = null;
			ProxyFleet second = null;
			// The fleets join their meta fleets some frames after the boot, so both the proxies
			// and their meta fleets are polled before any Id is read.
			Assert.True(Until(delegate
			{
				first = FleetManager.Inst.GetFleetFromBaseId("108");
				second = FleetManager.Inst.GetFleetFromBaseId("109");
				return first != null && second != null && first.MetaFleet != null && second.MetaFleet != null;
			}), "the fleets did not join their meta fleets");
			Assert.Equal("101004", first.MetaFleet.Id);
			Assert.Equal("101007", second.MetaFleet.Id);
			Assert.Equal("normal", first.GetCurrentContextMenuState());
			Assert.Equal(5, first.Level);
			// The meta fleet's controller is used to find the other fleets on the map by their
			// ids.
			MetaController planet = (MetaController)first.MetaFleet.Controller;

			FleetManager.Inst.SelectFleet("109");
			// The Escort button only arms a pending escort. The target is given next.
			FleetManager.Inst.OnContextMenuClick(second, ContextMenuController.ContextButton.Escort);
			Assert.True(FleetManager.Inst.HasPendingEscort);
			FleetManager.Inst.ProcessPendingEscort(planet.FindObj("101005"));
			// The pending escort is consumed even when the target is refused.
			Assert.False(FleetManager.Inst.HasPendingEscort);
			Assert.True(Until(delegate { return UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>() != null; }), "no warning");
			Assert.True(UIManager.Inst.DialogPackageWithTagExists(RootView.Inst.GetGenericPopupTag("feit")));
			UIManager.Inst.GetOpenDialogOfType<GenericPopupDialogController>().Close();

			// The escort is armed again because the refused attempt consumed it.
			FleetManager.Inst.OnContextMenuClick(second, ContextMenuController.ContextButton.Escort);
			FleetManager.Inst.ProcessPendingEscort(planet.FindObj("101004"));
			// The escort state arrives only with the server's answer.
			Assert.True(Until(delegate { return (int)first.CurrentContext["escort.state"] == 1; }), "no escort");
			Assert.Equal(1, (int)second.CurrentContext["escort.state"]);
			// Both fleets carry the same group index, and only 108, the escorted fleet, is the
			// target.
			Assert.Equal(1, (int)first.CurrentContext["escort.index"]);
			Assert.Equal(1, (int)second.CurrentContext["escort.index"]);
			Assert.Equal(1, (int)first.CurrentContext["escort.isTarget"]);
			Assert.Equal(0, (int)second.CurrentContext["escort.isTarget"]);
			Assert.Equal("normal_escort", first.GetCurrentContextMenuState());
			// Exactly one escort order for 101007 (fleet 109) has been sent, so the refused
			// attempt sent none.
			Assert.Single(Array.FindAll(mGame.Server.ReceivedMessages, m => m.StartsWith("sector: 101 c 101007 e,", StringComparison.Ordinal)));
			FleetManager.Inst.OnContextMenuClick(first, ContextMenuController.ContextButton.Disband_Escort);
			Assert.True(Until(delegate { return (int)second.CurrentContext["escort.state"] == 0; }), "the escort was not disbanded");
			Assert.Equal("normal", first.GetCurrentContextMenuState());
			// Escort picked in fleet 108's menu while 109 is selected: 109 escorts 108 at once
			FleetManager.Inst.OnContextMenuClick(first, ContextMenuController.ContextButton.Escort);
			Assert.True(Until(delegate { return (int)first.CurrentContext["escort.state"] == 1; }), "no escort from 108's menu: " + mGame.Log);
			Assert.Equal(2, Array.FindAll(mGame.Server.ReceivedMessages, m => m.StartsWith("sector: 101 c 101007 e,", StringComparison.Ordinal)).Length);
			FleetManager.Inst.OnContextMenuClick(first, ContextMenuController.ContextButton.Disband_Escort);
			Assert.True(Until(delegate { return (int)second.CurrentContext["escort.state"] == 0; }), "the escort was not disbanded");

			FleetManager.Inst.OnContextMenuClick(first, ContextMenuController.ContextButton.Recall);
			// A docked fleet has no meta fleet and a MetaId of 0.
			Assert.True(Until(delegate { return first.MetaFleet == null && first.BaseFleet.MetaId == 0; }), "fleet 108 did not dock");
			Assert.Equal("docked", first.GetSimpleState());
			// The recalled fleet has left the planet's map, while 109 keeps its meta fleet.
			Assert.Null(planet.FindObj("101004"));
			Assert.Equal("101007", second.MetaFleet.Id);
		}
	}
}
