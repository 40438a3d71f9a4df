using System;
using System.IO;
using System.Runtime.CompilerServices;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	[Collection("Engine")]
	public class EngineGfxTests : IDisposable
	{
		// A ship display: a container whose element is a bitmap of a 256x128 atlas, placed 10,20 into the container.
		// The atlas frame "hull" is 32x16 with its hot spot at 16,8.
		private static readonly string[][] sFiles = new string[][]
		{
			new string[] { "gfx/atlas.txt", "{ \"Class\": \"Atlas\", \"Width\": 256, \"Height\": 128, \"Frames\": [ { \"Name\": \"hull\", \"X\": 64, \"Y\": 32, \"W\": 32, \"H\": 16, \"HotspotX\": 16, \"HotspotY\": 8 } ] }" },
			new string[] { "gfx/hull.txt", "{ \"Class\": \"Bitmap\", \"Url\": \"gfx/atlas.txt:hull\", \"Viewport\": \"game\" }" },
			new string[] { "gfx/ship.txt", "{ \"Class\": \"Container\", \"Area\": \"0,0,0,0\", \"HotSpot\": \"0,0\", \"Elements\": [ { \"Url\": \"gfx/hull.txt\", \"Indent\": \"10,20,0,0\" } ] }" },
		};

		private string mDataPath;

		private class Receiver : Disposable
		{
			public GfxDisplay Display;

			public void OnCreated(GfxDisplay display)
			{
				Display = display;
			}
		}

		public EngineGfxTests()
		{
			FrameLoop.Reset();
			if (Resources.RootPath == null)
			{
				// built outside the repository (--artifacts-path): the data files are beside this source tree
				Resources.RootPath = Path.GetFullPath(Path.Combine(SourceDirectory(), "..", "..", "Resources"));
			}
			// the game's data files (Gfx's FxManager loads its list at once) and the test's display
			mDataPath = Path.Combine(Path.GetTempPath(), "engine-gfx-" + Guid.NewGuid().ToString("N"));
			// Every game file is copied to the temporary folder, keeping its path relative to
			// Resources.
			foreach (string file in Directory.GetFiles(Resources.RootPath, "*", SearchOption.AllDirectories))
			{
				string copy = Path.Combine(mDataPath, Path.GetRelativePath(Resources.RootPath, file));
				Directory.CreateDirectory(Path.GetDirectoryName(copy));
				File.Copy(file, copy);
			}
			// Written after the copy, so a game file with the same path is replaced.
			foreach (string[] file in sFiles)
			{
				string path = Path.Combine(mDataPath, file[0]);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, file[1]);
			}
			Application.isPlaying = false;
			// Init gets the temporary copy, not RootPath, so the test's display files are found.
			global::Game.Registration.Init(mDataPath + "/");
		}

		private static string SourceDirectory([CallerFilePath] string path = "")
		{
			return Path.GetDirectoryName(path);
		}

		public void Dispose()
		{
			Application.isPlaying = true;
			FrameLoop.Reset();
			// Removes the whole temporary copy, including the written display files.
			Directory.Delete(mDataPath, true);
		}

		// As Game.PreInit and a view set up the renderer: Gfx, the main camera, a render action under "RenderActions"
		// and its "game" viewport; then a display is built from its descriptor as Gfx.createInstance builds it.
		[Fact]
		public void SpriteOfTheDisplayListLandsInTheMeshWhereItsParentsPutIt()
		{
			Singleton<Gfx>.RecreateSingleton();
			Gfx.Inst.Init(null);
			GameObject cameraObject = new GameObject("Main Camera");
			// Unity's Camera.main finds the camera by this tag.
			cameraObject.tag = "MainCamera";
			Camera camera = cameraObject.AddComponent<Camera>();
			camera.orthographic = true;
			// With size 300 at y 300 the view spans y 0 to 600; x 5000 further down lies outside
			// it.
			camera.orthographicSize = 300;
			cameraObject.transform.position = new Vector3(400, 300, -10);
			GameObject renderAction = new GameObject("GameRenderAction");
			renderAction.transform.parent = new GameObject("RenderActions").transform;
			GfxRenderAction ra = renderAction.AddComponent<GfxRenderAction>();
			ra.Name = "game";
			ra.Camera = camera;
			Gfx.Inst.RegisterRenderAction(ra);
			ra.CreateViewport("game", 0, 0f, 1f, new Material(Shader.Find("Sprite")));
			FrameLoop.RunFrame(0.02f);

			Receiver receiver = new Receiver();
			Gfx.Inst.createInstance("gfx/ship.txt", Call<GfxDisplay>.Make(receiver.OnCreated));
			// At most 10 updates; the type check below fails if the display never arrives.
			for (int i = 0; i < 10 && receiver.Display == null; i++)
			{
				global::Game.Registration.Update();
			}
			GfxContainer ship = Assert.IsType<GfxContainer>(receiver.Display);
			GfxSprite hull = Assert.IsType<GfxSprite>(Assert.Single(ship.Elements));

			ship.SetPosition(300, 200);
			Gfx.Inst.Render(0.02f);
			Mesh mesh = hull.SpriteAtlasInstance.Primitive.Mesh;
			// the quad: container 300,200 + element indent 10,20 - frame hot spot 16,8; 32x16
			AssertQuad(mesh, 294, 212, 326, 228);
			// The frame's corners in uv: 64/256 = 0.25 and 1 - 32/128 = 0.75 at the top left,
			// 96/256 = 0.375 and 1 - 48/128 = 0.625 at the bottom right; v is flipped.
			Assert.Equal(new UnityEngine.Vector2(64f / 256f, 1f - 32f / 128f), mesh.uv[0]);
			Assert.Equal(new UnityEngine.Vector2(96f / 256f, 1f - 48f / 128f), mesh.uv[3]);

			ship.SetPosition(500, 100);
			Gfx.Inst.Render(0.02f);
			// 500 + 10 - 16 = 494, 100 + 20 - 8 = 112; the size stays 32x16.
			AssertQuad(mesh, 494, 112, 526, 128);

			// off camera: culled, the mesh is emptied
			ship.SetPosition(5000, 100);
			Gfx.Inst.Render(0.02f);
			Assert.Empty(mesh.vertices);
			Assert.Empty(mesh.triangles);
		}

		/// <summary>
		/// Vertices are top-left, top-right, bottom-left, bottom-right, with y growing downward
		/// (top &lt; bottom).
		/// </summary>
		private static void AssertQuad(Mesh mesh, float left, float top, float right, float bottom)
		{
			Vector3[] v = mesh.vertices;
			Assert.Equal(new Vector2(left, top), new Vector2(v[0].x, v[0].y));
			Assert.Equal(new Vector2(right, top), new Vector2(v[1].x, v[1].y));
			Assert.Equal(new Vector2(left, bottom), new Vector2(v[2].x, v[2].y));
			Assert.Equal(new Vector2(right, bottom), new Vector2(v[3].x, v[3].y));
			// Only the first six indices are compared: the two triangles 2,1,0 and 2,3,1.
			Assert.Equal(new int[] { 2, 1, 0, 2, 3, 1 }, mesh.triangles[0..6]);
		}
	}
}
