using System;
using System.Collections.Generic;
using Game.Entity;
using Game.Entity.Base;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Audio.AudioData;
using UnityEngine;
using Xunit;
using static Game.Tests.BootedGame;

namespace Game.Tests
{
	// The game's sound as the booted game plays it (the Player's scene, the stand-in servers, frames): the sound lists
	// in Resources/audio and the client settings' defaults.
	[Collection("Engine")]
	public class SoundTests : IDisposable
	{
		private readonly BootedGame mGame;

		public SoundTests()
		{
			mGame = new BootedGame();
		}

		public void Dispose()
		{
			mGame.Dispose();
		}

		private void BootToBase()
		{
			Assert.True(mGame.Boot(BaseViewUp), "no base view");
		}

		// The bank of the music that MusicManager plays (its clip loaded, from the placeholder audio/blank.wav).
		private static string Music()
		{
			AudioEventDescr e = Singleton<MusicManager>.Inst.CurrentlyPlayingEvent;
			return e != null ? e.BankObject.Bank : null;
		}

		// The music's sources that play.
		private static AudioSource[] MusicSources()
		{
			List<SoundObject> music = UiScene.Get<List<SoundObject>>(Singleton<MusicManager>.Inst, "mMusicPlaying");
			return music.ConvertAll(so => so.GetComponent<AudioSource>()).FindAll(source => source.isPlaying).ToArray();
		}

		// The music follows the view (base, sector, base again), the view set on the mixer as RootView's On*ViewLoaded set
		// it (SectorView.Init still throws before that line with the sector data as it is), and the view's ambient one-shot
		// plays again each time it ends; the server's "cls" that
		// sets only the volume leaves music and sound on (their keys are mute flags) and the playing music follows the
		// volume; the player's music switch in the settings stops the music, and it stays stopped.
		[Fact]
		public void MusicFollowsTheViewAndStopsWhenMusicIsTurnedOff()
		{
			BootToBase();
			Assert.True(Until(delegate { return Music() == "musicbase"; }), "music: " + Music());
			AudioSource playing = Assert.Single(MusicSources());
			mGame.Server.SendBaseMessage("cls interface volume=0.5");
			Assert.True(Until(delegate { return global::AudioSettings.Inst.GlobalVolume == 0.5f; }), "no cls");
			Assert.Equal(0.5f, playing.volume);
			Assert.False(global::AudioSettings.Inst.MuteMusic);
			Assert.False(global::AudioSettings.Inst.MuteSound);

			Singleton<AudioStateMixer>.Inst.CurrentView = "sector";
			Assert.True(Until(delegate { return Music() == "musicsector"; }), "music: " + Music());
			Singleton<AudioStateMixer>.Inst.CurrentView = "base";
			Assert.True(Until(delegate { return Music() == "musicbase"; }), "music: " + Music());
			int ambiencePlays = 0;
			UiScene.Get<SoundInitParams>(Singleton<AudioStateMixer>.Inst, "mSoundInitParams_AmbientOneShot").OnPlay.Add(delegate { ambiencePlays++; });
			Assert.True(Until(delegate { return ambiencePlays >= 2; }), "the ambience's one-shot did not play again");

			GameObject settings = new GameObject("Settings");
			MultiStateButton musicSwitch = UiScene.Button(settings, "MusicSwitch", null, null);
			UiScene.Set(musicSwitch, "isSwitch", true);
			UiScene.Set(musicSwitch, "isToggle", true);
			PlayerSettingsButton setting = musicSwitch.gameObject.AddComponent<PlayerSettingsButton>();
			UiScene.Set(setting, "mSetting", PlayerSettingsButton.PLAYER_SETTINGS.music);
			UiScene.Set(setting, "mSettingSwitch", musicSwitch);
			FrameLoop.RunFrame(FRAME);
			Assert.True(musicSwitch.Selected);
			UiScene.Click(musicSwitch);

			Assert.True(global::AudioSettings.Inst.MuteMusic);
			Assert.Null(Music());
			Frames(30);
			Assert.Null(Music());
			Assert.Empty(MusicSources());
			Assert.False(playing.isPlaying);
		}

		// The store's construct button in the base (ConstructModuleDetails.OnConstructModuleClick) asks the base for a
		// new module; the server's new instance ("n") is placed by the base view, which selects it (its sound bank
		// "uiselectmodule") and sends the move that the server's "p" confirms: the module stays in the base view there.
		[Fact]
		public void ConstructedModuleAppearsInTheBaseView()
		{
			BootToBase();
			GameView view = (GameView)RootView.Inst.CurrentView;
			int before = view.Modules.Count;

			RootView.Inst.BaseComms.Build("ResearchLab", false);
			Module built = null;
			Assert.True(Until(delegate
			{
				built = view.Modules.Find(m => m.BaseModuleControl.Kind == "Research" && m.Id != "103");
				return built != null && Array.Exists(mGame.Server.ReceivedMessages, r => r.StartsWith("base: c " + built.Id + " m,"));
			}), "no new module; the server received: " + mGame.Log);
			Assert.Contains("base: n ResearchLab", mGame.Server.ReceivedMessages);
			Vector2 placed = built.BaseModuleControl.GridPos;
			Frames(15);
			Assert.Equal(before + 1, view.Modules.Count);
			Assert.Equal(placed, built.BaseModuleControl.GridPos);
		}
	}
}
