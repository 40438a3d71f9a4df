// Stand-in for Unity's Material and Shader (UnityEngine): a material keeps its shader and the property values set on it.
using System.Collections.Generic;

namespace UnityEngine
{
	public class Shader : Object
	{
		private static Dictionary<string, Shader> sShaders = new Dictionary<string, Shader>();

		public static int globalMaximumLOD { get; set; }

		public bool isSupported
		{
			get { return true; }
		}

		// Any shader the game names is taken to be in the build; one instance per name.
		public static Shader Find(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			Shader s;
			if (!sShaders.TryGetValue(name, out s))
			{
				s = new Shader();
				s.name = name;
				sShaders[name] = s;
			}
			return s;
		}
	}

	public class Material : Object
	{
		private Dictionary<string, float> mFloats = new Dictionary<string, float>();
		private Dictionary<string, Vector4> mVectors = new Dictionary<string, Vector4>();
		private Dictionary<string, Color> mColors = new Dictionary<string, Color>();
		private Dictionary<string, Texture> mTextures = new Dictionary<string, Texture>();
		private Dictionary<string, Vector2> mOffsets = new Dictionary<string, Vector2>();
		private Dictionary<string, Vector2> mScales = new Dictionary<string, Vector2>();

		public Material(Shader shader)
		{
			this.shader = shader;
			name = shader == null ? "" : shader.name;
			renderQueue = -1;
		}

		// Old Unity compiled a shader from source here; the stand-in keeps the text as the shader's name.
		public Material(string contents)
		{
			Shader s = new Shader();
			s.name = contents;
			shader = s;
			renderQueue = -1;
		}

		public Material(Material source)
		{
			CopyFrom(source);
		}

		private void CopyFrom(Material source)
		{
			shader = source.shader;
			name = source.name;
			renderQueue = source.renderQueue;
			mFloats = new Dictionary<string, float>(source.mFloats);
			mVectors = new Dictionary<string, Vector4>(source.mVectors);
			mColors = new Dictionary<string, Color>(source.mColors);
			mTextures = new Dictionary<string, Texture>(source.mTextures);
			mOffsets = new Dictionary<string, Vector2>(source.mOffsets);
			mScales = new Dictionary<string, Vector2>(source.mScales);
		}

		internal override Object CloneAsset()
		{
			Material m = (Material)ShallowCopy();
			m.CopyFrom(this);
			return m;
		}

		public Shader shader { get; set; }
		public int renderQueue { get; set; }
		public int passCount { get { return 1; } }

		public Texture mainTexture
		{
			get { return GetTexture("_MainTex"); }
			set { SetTexture("_MainTex", value); }
		}

		public Color color
		{
			get { return GetColor("_Color"); }
			set { SetColor("_Color", value); }
		}

		public void SetFloat(string propertyName, float value) { mFloats[propertyName] = value; }
		public void SetVector(string propertyName, Vector4 value) { mVectors[propertyName] = value; }
		public void SetColor(string propertyName, Color value) { mColors[propertyName] = value; }
		public void SetTexture(string propertyName, Texture value) { mTextures[propertyName] = value; }
		public void SetTextureOffset(string propertyName, Vector2 value) { mOffsets[propertyName] = value; }

		public Color GetColor(string propertyName)
		{
			Color v;
			return mColors.TryGetValue(propertyName, out v) ? v : Color.white;
		}

		public Texture GetTexture(string propertyName)
		{
			Texture v;
			return mTextures.TryGetValue(propertyName, out v) ? v : null;
		}

		// Makes this pass current for GL drawing; a pass exists when the index is below passCount.
		public bool SetPass(int pass)
		{
			return pass >= 0 && pass < passCount;
		}
	}
}
