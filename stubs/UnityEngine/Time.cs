// Stand-in for Unity's Time (UnityEngine): the clock, advanced by FrameLoop.RunFrame.
namespace UnityEngine
{
	public static class Time
	{
		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float unscaledTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float realtimeSinceStartup { get; private set; }
		public static int frameCount { get; private set; }
		public static float maximumDeltaTime { get; set; }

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
			deltaTime = System.Math.Min(dt, maximumDeltaTime);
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
			maximumDeltaTime = 0.3333333f;
		}
	}
}
