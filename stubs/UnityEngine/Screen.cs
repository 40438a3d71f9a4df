// Stand-in for Unity's Screen (UnityEngine): a fixed window size (1280x800, 160 dpi) that the Player may change.
namespace UnityEngine
{
	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }

		public override string ToString()
		{
			return width + " x " + height + " @ " + refreshRate + "Hz";
		}
	}

	public static class SleepTimeout
	{
		public const int SystemSetting = -2;
	}

	public static class Screen
	{
		public static int width { get; private set; }
		public static int height { get; private set; }
		public static float dpi { get; set; }
		public static bool fullScreen { get; set; }
		public static int sleepTimeout { get; set; }

		static Screen()
		{
			ResetSize();
		}

		// The default window: 1280x800 at 160 dpi.
		internal static void ResetSize()
		{
			width = 1280;
			height = 800;
			dpi = 160f;
			sleepTimeout = SleepTimeout.SystemSetting;
		}

		public static Resolution currentResolution
		{
			get
			{
				Resolution r = new Resolution();
				r.width = width;
				r.height = height;
				// Fixed at 60 here; Unity reports the display's actual refresh rate.
				r.refreshRate = 60;
				return r;
			}
		}

		public static void SetResolution(int w, int h, bool full)
		{
			width = w;
			height = h;
			fullScreen = full;
		}
	}
}
