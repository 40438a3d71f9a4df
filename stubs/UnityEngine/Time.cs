// Stand-in for Unity's Time (UnityEngine): the clock, advanced by FrameLoop.RunFrame.
namespace UnityEngine
{
	public static class Time
	{
		private static float sTimeScale = 1f;

		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float realtimeSinceStartup { get; private set; }
		public static int frameCount { get; private set; }
		public static float fixedDeltaTime { get; set; }
		public static float maximumDeltaTime { get; set; }

		public static float timeScale
		{
			get { return sTimeScale; }
			set { sTimeScale = value < 0f ? 0f : value; }
		}

		static Time()
		{
			ResetClock();
		}

		internal static void Advance(float dt)
		{
			if (dt < 0f)
			{
				dt = 0f;
			}
			frameCount++;
			unscaledDeltaTime = dt;
			unscaledTime += dt;
			realtimeSinceStartup += dt;
			// As Unity, a long frame advances game time by at most maximumDeltaTime.
			deltaTime = System.Math.Min(dt, maximumDeltaTime) * sTimeScale;
			time += deltaTime;
		}

		internal static void ResetClock()
		{
			time = 0f;
			deltaTime = 0f;
			unscaledTime = 0f;
			unscaledDeltaTime = 0f;
			realtimeSinceStartup = 0f;
			frameCount = 0;
			sTimeScale = 1f;
			fixedDeltaTime = 0.02f;
			maximumDeltaTime = 0.3333333f;
		}
	}
}
