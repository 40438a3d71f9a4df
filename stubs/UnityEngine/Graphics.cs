// Stand-in for Unity's GL, Graphics, QualitySettings and Profiler (UnityEngine): immediate-mode drawing is accepted and draws nothing; settings are kept.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class GL
	{
		public const int LINES = 1;

		private static Stack<Matrix4x4> sStack = new Stack<Matrix4x4>();
		private static int sMode = -1;

		public static Matrix4x4 modelview { get; set; }

		static GL()
		{
			modelview = Matrix4x4.identity;
		}

		public static void PushMatrix()
		{
			sStack.Push(modelview);
		}

		public static void PopMatrix()
		{
			modelview = sStack.Count > 0 ? sStack.Pop() : Matrix4x4.identity;
		}

		public static void SetRevertBackfacing(bool revertBackFaces)
		{
			// Nothing is drawn, so there are no back faces to cull either way.
		}

		public static void Begin(int mode)
		{
			if (sMode != -1)
			{
				Debug.LogError("GL.Begin inside GL.Begin");
			}
			sMode = mode;
		}

		public static void End()
		{
			sMode = -1;
		}

		// Vertices, colours and texture coordinates go to a renderer that is not there.
		public static void Vertex3(float x, float y, float z)
		{
		}

		public static void Color(Color c)
		{
		}
	}

	public static class Graphics
	{
		// Copies (and scales) the source's pixels into the target; a material's shader effect is not applied.
		public static void Blit(Texture source, RenderTexture dest)
		{
			if (dest == null)
			{
				return;
			}
			if (!dest.IsCreated())
			{
				dest.Create();
			}
			dest.CopyFrom(source);
		}
	}

	public static class QualitySettings
	{
		public static int vSyncCount { get; set; }
		public static int antiAliasing { get; set; }
	}

	public static class Profiler
	{
		// A rough size: pixels for textures, nothing for other objects.
		public static int GetRuntimeMemorySize(Object o)
		{
			Texture t = o as Texture;
			return t == null ? 0 : t.width * t.height * 4;
		}
	}
}
