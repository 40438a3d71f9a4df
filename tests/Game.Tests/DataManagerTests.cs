using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Lib.Core.Data;
using Lib.Core.Logging;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	// The DataManager as the running game has it: a player (Application.isPlaying) with the local base path (no CDN), so a
	// text file is read from its descriptor pack, Resources/data/descriptors/<first folder>/<first folder>_.bytes, a
	// TextAsset. The packs here are this test's own, in a Resources folder of its own; a fresh DataManager keeps the
	// game's one out of it.
	[Collection("Engine")]
	public class DataManagerTests : IDisposable
	{
		private class DataManagerLog : ILogTarget
		{
			public readonly List<string> Lines = new List<string>();

			public void Write(LogEntry entry)
			{
				// Only DataManager's lines are kept. The tests read Lines under the same lock.
				if (entry.LoggerName == typeof(DataManager).Name)
				{
					lock (Lines)
					{
						Lines.Add(entry.Message);
					}
				}
			}
		}

		/// <summary>
		/// The é gives the text a multi-byte UTF-8 character, so the bytes must be decoded as UTF-8
		/// to compare equal.
		/// </summary>
		private const string HELLO = "{\n\t\"Class\": \"Note\",\n\t\"text\": \"h\u00e9llo\"\n}\n";

		/// <summary>
		/// Static and added once in the static constructor, so the target is registered only once
		/// for all tests. A test clears Lines before it reads them.
		/// </summary>
		private static readonly DataManagerLog sLog = new DataManagerLog();

		private readonly string mOldRoot;
		private readonly string mRoot;
		private readonly DataManager mData;

		static DataManagerTests()
		{
			Log.AddTarget(sLog);
		}

		public DataManagerTests()
		{
			mOldRoot = Resources.RootPath;
			// Each test gets its own folder, so packs from different tests never mix.
			mRoot = Path.Combine(Path.GetTempPath(), "datamanager-tests-" + Guid.NewGuid().ToString("N"));
			WritePack("dmtest", "dmtest/Hello.txt", HELLO, "dmtest/sub/Other.json", "[]");
			Resources.RootPath = mRoot;
			// With isPlaying set, DataManager reads packs as the running player does.
			Application.isPlaying = true;

			mData = new DataManager();
			// Game.Start: Registration.Init(GetCDNPath()), the local BasePath when the settings name no CDN
			mData.Init(BasePath.Path);
		}

		public void Dispose()
		{
			// The old root is restored before the folder goes, so later tests do not point at a
			// deleted path.
			Resources.RootPath = mOldRoot;
			Directory.Delete(mRoot, true);
		}

		// A descriptor pack as DataManager.SerializeDescriptorPack reads it: magic, version, the index (url, offset into
		// the data), then each entry as a file's text ("not a descriptor", then the length and the bytes).
		private void WritePack(string pack, params string[] urlsAndTexts)
		{
			MemoryStream data = new MemoryStream();
			BinaryWriter dw = new BinaryWriter(data);
			string dir = Path.Combine(mRoot, "data", "descriptors", pack);
			Directory.CreateDirectory(dir);
			using (BinaryWriter w = new BinaryWriter(File.Create(Path.Combine(dir, pack + "_.bytes"))))
			{
				w.Write(DataManager.PACK_HEADER_MAGIC);
				w.Write(DataManager.PACK_VERSION_NUMBER);
				// Number of entries, one for each url/text pair.
				w.Write(urlsAndTexts.Length / 2);
				for (int i = 0; i < urlsAndTexts.Length; i += 2)
				{
					byte[] text = Encoding.UTF8.GetBytes(urlsAndTexts[i + 1]);
					w.Write(urlsAndTexts[i]);
					// The offset is measured from the start of the data block, which is written
					// after the whole index. The first entry is at 0.
					w.Write((int)data.Length);
					// The false flag marks the entry as "not a descriptor".
					dw.Write(false);
					dw.Write(text.Length);
					dw.Write(text);
				}
				w.Write(data.ToArray());
			}
		}

		// DescrManager.Load hands a text url to DataManager.Load; Game.Update's DataManager.Update loads the pack from
		// Resources and gives the file's bytes to the callback.
		[Fact]
		public void TextFileLoadsFromItsPackInResources()
		{
			List<string> loaded = new List<string>();
			mData.Load("dmtest/Hello.txt", (object o) => loaded.Add(Encoding.UTF8.GetString((byte[])o)));
			mData.Load("dmtest/sub/Other.json", (object o) => loaded.Add(Encoding.UTF8.GetString((byte[])o)));
			// Load alone never runs a callback. Only Update delivers.
			Assert.Empty(loaded);

			mData.Update();

			// Callbacks run in the order the files were requested.
			Assert.Equal(new string[] { HELLO, "[]" }, loaded);
			Assert.Equal(0, mData.PendingCount);
		}

		// A file that is not in its loaded pack raises no error: its callback never runs and its request stays pending (for
		// a pack that is not in Resources, the pack's request does), which is what LogPendingRequests reports (the
		// MainGameInit timeout calls it).
		[Fact]
		public void MissingTextFileStaysPendingAndIsLoggedAsPending()
		{
			mData.Load("dmtest/Hello.txt", (object o) => { });
			// This loads the dmtest pack, so Missing.txt is then looked up in a pack that is
			// already loaded.
			mData.Update();
			bool called = false;
			mData.Load("dmtest/Missing.txt", (object o) => called = true);
			mData.Load("nopack/Missing.txt", (object o) => called = true);
			lock (sLog.Lines)
			{
				sLog.Lines.Clear();
			}

			// Several updates show the requests stay pending and are not just one frame late.
			for (int i = 0; i < 5; i++)
			{
				mData.Update();
			}
			mData.LogPendingRequests();

			Assert.False(called);
			Assert.Equal(2, mData.PendingCount);
			lock (sLog.Lines)
			{
				// The nopack request is reported by its pack url, not by the file url.
				Assert.Equal(new string[] { "DataManager pending requests: 2", "url:dmtest/Missing.txt", "url:descriptors/nopack/nopack_.bytes" }, sLog.Lines);
			}
		}
	}
}
