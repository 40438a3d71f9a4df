// Stand-in for Unity's Resources and TextAsset (UnityEngine): loads text/binary assets (and PNG textures, materials from placeholder .mat files naming their shader, empty models from placeholder .fbx files, and empty sound clips from placeholder .wav files) from the repository's Resources/ folder; other assets are absent (null).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		private byte[] mBytes;

		public TextAsset() : this("")
		{
		}

		public TextAsset(string text)
		{
			mBytes = Encoding.UTF8.GetBytes(text ?? "");
		}

		internal TextAsset(string name, byte[] bytes)
		{
			this.name = name;
			mBytes = bytes;
		}

		public byte[] bytes
		{
			get { return mBytes; }
		}

		public string text
		{
			get
			{
				int start = mBytes.Length >= 3 && mBytes[0] == 0xEF && mBytes[1] == 0xBB && mBytes[2] == 0xBF ? 3 : 0;
				return Encoding.UTF8.GetString(mBytes, start, mBytes.Length - start);
			}
		}

		public override string ToString()
		{
			return text;
		}
	}

	public static class Resources
	{
		private static readonly string[] kTextExtensions = { "", ".txt", ".json", ".bytes", ".xml", ".csv", ".html", ".htm", ".yaml" };
		private static readonly Dictionary<string, Object> sAssets = new Dictionary<string, Object>();
		private static string sRootPath;
		private static GameObject sModels;

		// The stand-in's own: an asset built in code (a prefab: engine assets are not in the repository) that Load finds
		// under its path, with or without its extension, as the engine finds the assets of a Resources folder.
		// FrameLoop.Reset forgets them.
		public static void AddAsset(string path, Object asset)
		{
			sAssets[AssetKey(path)] = asset;
		}

		internal static void ForgetAssets()
		{
			sAssets.Clear();
		}

		private static string AssetKey(string path)
		{
			int dot = path.LastIndexOf('.');
			return (dot > path.LastIndexOf('/') ? path.Substring(0, dot) : path).ToLowerInvariant();
		}

		// The folder that holds the assets. Found by walking up from the current directory and the program's directory to the
		// repository root (the folder with Resources/ beside src/Game.csproj or stubs/); tests may set it.
		public static string RootPath
		{
			get
			{
				if (sRootPath == null)
				{
					sRootPath = FindRoot(Directory.GetCurrentDirectory()) ?? FindRoot(AppContext.BaseDirectory);
				}
				return sRootPath;
			}
			set { sRootPath = value; }
		}

		private static string FindRoot(string start)
		{
			for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
			{
				string res = Path.Combine(d.FullName, "Resources");
				if (Directory.Exists(res) && (File.Exists(Path.Combine(d.FullName, "src", "Game.csproj")) || Directory.Exists(Path.Combine(d.FullName, "stubs"))))
				{
					return res;
				}
			}
			return null;
		}

		public static Object Load(string path)
		{
			return Load(path, typeof(Object));
		}

		public static T Load<T>(string path) where T : Object
		{
			return Load(path, typeof(T)) as T;
		}

		public static Object Load(string path, Type systemTypeInstance)
		{
			Object asset;
			if (!string.IsNullOrEmpty(path) && sAssets.TryGetValue(AssetKey(path), out asset) && systemTypeInstance.IsInstanceOfType(asset))
			{
				return asset;
			}
			if (string.IsNullOrEmpty(path) || RootPath == null)
			{
				return null;
			}
			string name = Path.GetFileName(path);
			if (systemTypeInstance.IsAssignableFrom(typeof(Material)))
			{
				// a material asset: its placeholder file holds the name of its shader
				string mat = FindFile(path, new string[] { ".mat" });
				if (mat != null)
				{
					Material m = new Material(Shader.Find(File.ReadAllText(mat).Trim()));
					m.name = name;
					return m;
				}
			}
			if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)))
			{
				// The first extension tried is none, so a path that still ends in its file
				// extension also loads here, unlike Unity's Resources.Load, which finds nothing
				// unless the extension is left off.
				string file = FindFile(path, kTextExtensions);
				if (file != null && !file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
				{
					return new TextAsset(name, File.ReadAllBytes(file));
				}
			}
			if (systemTypeInstance.IsAssignableFrom(typeof(GameObject)))
			{
				// a model asset: its placeholder file stands for an empty mesh, imported as Unity imports a model (a GameObject
				// with the mesh in a MeshFilter and a MeshRenderer), held out of the scene under an inactive holder
				string model = FindFile(path, new string[] { ".fbx" });
				if (model != null)
				{
					if (sModels == null || sModels.mDestroyed)
					{
						sModels = new GameObject("Resources");
						sModels.SetActive(false);
					}
					GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
					go.GetComponent<MeshFilter>().mesh = new Mesh();
					go.transform.parent = sModels.transform;
					return go;
				}
			}
			if (systemTypeInstance.IsAssignableFrom(typeof(AudioClip)) && FindFile(path, new string[] { ".wav" }) != null)
			{
				// a sound asset: its placeholder file (a blank sound) is imported as an empty clip
				AudioClip clip = new AudioClip();
				clip.name = name;
				return clip;
			}
			if (systemTypeInstance.IsAssignableFrom(typeof(Texture2D)))
			{
				string png = FindFile(path, new string[] { ".png", "" });
				if (png != null)
				{
					Texture2D t = new Texture2D(2, 2);
					if (t.LoadImage(File.ReadAllBytes(png)))
					{
						t.name = name;
						return t;
					}
				}
			}
			return null;
		}

		public static Object[] FindObjectsOfTypeAll(Type type)
		{
			return FrameLoop.AllObjects(type, true).ToArray();
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			return new AsyncOperation();
		}

		public static void UnloadAsset(Object assetToUnload)
		{
			// Assets are plain objects in memory; the garbage collector frees them.
		}

		private static string FindFile(string path, string[] extensions)
		{
			foreach (string ext in extensions)
			{
				string f = Resolve(path + ext);
				if (f != null)
				{
					return f;
				}
			}
			return null;
		}

		// Unity's asset paths ignore case; each part of the path is matched exactly first, then without case.
		private static string Resolve(string path)
		{
			string cur = RootPath;
			string[] parts = path.Replace('\\', '/').Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i < parts.Length; i++)
			{
				string exact = Path.Combine(cur, parts[i]);
				bool wantDir = i < parts.Length - 1;
				if (wantDir ? Directory.Exists(exact) : File.Exists(exact))
				{
					cur = exact;
					continue;
				}
				string match = null;
				if (Directory.Exists(cur))
				{
					foreach (string e in wantDir ? Directory.GetDirectories(cur) : Directory.GetFiles(cur))
					{
						if (string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase))
						{
							match = e;
							break;
						}
					}
				}
				if (match == null)
				{
					return null;
				}
				cur = match;
			}
			return parts.Length == 0 ? null : cur;
		}
	}
}
