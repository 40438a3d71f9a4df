// Stand-in for Unity's Random (UnityEngine): random numbers from a seedable System.Random.
using System;

namespace UnityEngine
{
	public static class Random
	{
		private static int sSeed = Environment.TickCount;
		private static System.Random sRandom = new System.Random(sSeed);

		public static int seed
		{
			get { return sSeed; }
			set
			{
				sSeed = value;
				sRandom = new System.Random(value);
			}
		}

		// In [0, 1], both ends included, as Unity's.
		public static float value
		{
			get { return (float)(sRandom.Next(0, 16777217) / 16777216.0); }
		}

		// Float range: min and max included; int range: max excluded.
		public static float Range(float min, float max)
		{
			return min + (max - min) * value;
		}

		public static int Range(int min, int max)
		{
			if (max <= min)
			{
				return min;
			}
			return sRandom.Next(min, max);
		}

		public static Vector2 insideUnitCircle
		{
			get
			{
				double a = sRandom.NextDouble() * Math.PI * 2.0;
				double r = Math.Sqrt(sRandom.NextDouble());
				return new Vector2((float)(Math.Cos(a) * r), (float)(Math.Sin(a) * r));
			}
		}
	}
}
