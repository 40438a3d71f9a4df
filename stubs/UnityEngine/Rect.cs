// Stand-in for Unity's Rect (UnityEngine): an axis-aligned rectangle with real geometry.
using System;

namespace UnityEngine
{
	public struct Rect : IEquatable<Rect>
	{
		private float mX;
		private float mY;
		private float mWidth;
		private float mHeight;

		public Rect(float x, float y, float width, float height)
		{
			mX = x;
			mY = y;
			mWidth = width;
			mHeight = height;
		}

		public Rect(Rect source) : this(source.mX, source.mY, source.mWidth, source.mHeight)
		{
		}

		public void Set(float x, float y, float width, float height)
		{
			mX = x;
			mY = y;
			mWidth = width;
			mHeight = height;
		}

		public float x { get { return mX; } set { mX = value; } }
		public float y { get { return mY; } set { mY = value; } }
		public float width { get { return mWidth; } set { mWidth = value; } }
		public float height { get { return mHeight; } set { mHeight = value; } }

		public Vector2 center
		{
			get { return new Vector2(mX + mWidth / 2f, mY + mHeight / 2f); }
			set { mX = value.x - mWidth / 2f; mY = value.y - mHeight / 2f; }
		}

		public float xMin
		{
			get { return mX; }
			set { float xmax = xMax; mX = value; mWidth = xmax - mX; }
		}

		public float yMin
		{
			get { return mY; }
			set { float ymax = yMax; mY = value; mHeight = ymax - mY; }
		}

		public float xMax
		{
			get { return mX + mWidth; }
			set { mWidth = value - mX; }
		}

		public float yMax
		{
			get { return mY + mHeight; }
			set { mHeight = value - mY; }
		}

		public bool Contains(Vector2 point)
		{
			return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
		}

		public bool Overlaps(Rect other)
		{
			return other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
		}

		public static bool operator ==(Rect a, Rect b) { return a.mX == b.mX && a.mY == b.mY && a.mWidth == b.mWidth && a.mHeight == b.mHeight; }
		public static bool operator !=(Rect a, Rect b) { return !(a == b); }

		/// <summary>
		/// Equals goes through ==, so a rect with a NaN field is not equal to itself, whereas
		/// Unity's Equals compares each field with float.Equals, where NaN equals NaN.
		/// </summary>
		public bool Equals(Rect other) { return this == other; }
		public override bool Equals(object other) { return other is Rect && this == (Rect)other; }
		public override int GetHashCode() { return mX.GetHashCode() ^ (mWidth.GetHashCode() << 2) ^ (mY.GetHashCode() >> 2) ^ (mHeight.GetHashCode() >> 1); }

		public override string ToString()
		{
			return "(x:" + mX.ToString("F2") + ", y:" + mY.ToString("F2") + ", width:" + mWidth.ToString("F2") + ", height:" + mHeight.ToString("F2") + ")";
		}
	}
}
