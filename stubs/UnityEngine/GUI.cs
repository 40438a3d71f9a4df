// Stand-in for Unity's GUIStyle, GUIStyleState and TouchScreenKeyboard (UnityEngine): style values kept; the on-screen keyboard is never shown.
namespace UnityEngine
{
	public class GUIStyleState
	{
		public Color textColor = Color.black;
	}

	public class GUIStyle
	{
		private GUIStyleState mNormal = new GUIStyleState();

		public GUIStyle()
		{
		}

		public GUIStyleState normal
		{
			get { return mNormal; }
			set { mNormal = value; }
		}

		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }
	}

	public class TouchScreenKeyboard
	{
		public static bool hideInput { get; set; }

		// A desktop has no on-screen keyboard.
		public static bool visible
		{
			get { return false; }
		}
	}
}
