using System;
using System.IO;
using System.Runtime.CompilerServices;
using Game.Descriptor;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Audio.AudioData;
using Lib.Engine.Descriptor;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// Descriptors come from the text files in Resources/: with Application.isPlaying false the DataManager takes the
	// editor's path and reads them as files (a player reads them from binary packs, which the repository does not have).
	[Collection("Engine")]
	public class EngineDataTests : IDisposable
	{
		public EngineDataTests()
		{
			FrameLoop.Reset();
			// RootPath is static: only the first test to run here fills it.
			if (Resources.RootPath == null)
			{
				// built outside the repository (--artifacts-path): the data files are beside this source tree
				Resources.RootPath = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "Resources"));
			}
			// The editor's path reads the text files; Dispose sets it back to true for the rest of
			// the collection.
			Application.isPlaying = false;
			global::Game.Registration.Init(Resources.RootPath + "/");
		}

		public void Dispose()
		{
			Application.isPlaying = true;
			FrameLoop.Reset();
		}

		private static string SourceDirectory([CallerFilePath] string path = "")
		{
			return Path.GetDirectoryName(path);
		}

		// What Game.Update does each frame for the data: the DataManager's requests, then the DescrManager's ready list.
		private static void PumpUntil(Func<bool> done)
		{
			// At most 20 updates, so a load that never ends fails the assert below instead of
			// hanging.
			for (int i = 0; i < 20 && !done(); i++)
			{
				global::Game.Registration.Update();
			}
			Assert.True(done(), "data did not load");
		}

		// As RootView loads the base view's descriptor: the file's "Class" picks the registered type, which gets the file's values.
		[Fact]
		public void DescriptorFileLoadsIntoItsRegisteredType()
		{
			Descr loaded = null;
			DescrManager.Inst.Load("game/TestBaseDescriptor.txt", d => loaded = d);
			PumpUntil(() => loaded != null);

			GameViewDescr view = Assert.IsType<GameViewDescr>(loaded);
			Assert.Equal("baseview", view.Id);
			Assert.Equal(100f, view.TileSize);
			Assert.Equal(45f, view.ViewAngle);
			Assert.Equal(new UnityEngine.Vector2(32, 32), view.Cells.Val);
			// The loaded descriptor is kept under its path: a second lookup returns the same
			// instance.
			Assert.Same(view, DescrManager.Inst.GetDescriptorIfLoaded("game/TestBaseDescriptor.txt"));
		}

		// As AudioEngine.Init at boot: the five audio lists load, and an event resolves to its bank, category and asset.
		[Fact]
		public void SoundLibraryResolvesAnEventFromTheAudioLists()
		{
			GameObject audio = new GameObject("AudioSettings");
			audio.AddComponent<AudioEngineGameObject>();
			new GameObject("MusicGameObject").transform.parent = audio.transform;
			audio.transform.FindChild("MusicGameObject").gameObject.AddComponent<AudioEngineGameObject>();
			audio.AddComponent<global::AudioSettings>();
			// Recreated once the scene's audio objects are in place, so no engine from an earlier
			// test is used.
			Singleton<AudioEngine>.RecreateSingleton();

			bool loaded = false;
			SoundLibrary.LibLoadedCallback onLoaded = sl => loaded = true;
			// The callback is static: added before Init so a load ending inside Init is not
			// missed.
			SoundLibrary.libLoadedCallback += onLoaded;
			try
			{
				AudioEngine.Inst.Init();
				PumpUntil(() => loaded);
			}
			finally
			{
				// Removed even on failure, or the static event would keep this test's lambda for
				// later tests.
				SoundLibrary.libLoadedCallback -= onLoaded;
			}

			SoundInitParams byEvent = AudioEngine.Inst.GetSoundFromEventName("ui_bank_all");
			Assert.NotNull(byEvent);
			Assert.Equal("ui_bank_all", byEvent.BankName);
			Assert.Equal("UI", byEvent.BankObject.CategoryObject.Category);
			Assert.Equal(0.05f, byEvent.BankObject.CategoryObject.MinimumEventRepeatTime);
			Assert.Equal("audio/blank", byEvent.EventObject.URL);

			SoundInitParams byBank = AudioEngine.Inst.GetSoundFromBankName("musicbase");
			Assert.Equal("musicbase", byBank.EventName);
			Assert.Equal(CategoryMuteGroup.Music, byBank.BankObject.CategoryObject.MuteGroup);
			// An unknown event gives null, not an exception.
			Assert.Null(AudioEngine.Inst.GetSoundFromEventName("no_such_event"));
		}
	}
}
