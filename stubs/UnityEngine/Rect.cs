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

		public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
		{
		}

		public Rect(Rect source) : this(source.mX, source.mY, source.mWidth, source.mHeight)
		{
		}

		public static Rect zero { get { return new Rect(0f, 0f, 0f, 0f); } }

		public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax)
		{
			return new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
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

		public Vector2 position
		{
			get { return new Vector2(mX, mY); }
			set { mX = value.x; mY = value.y; }
		}

		public Vector2 size
		{
			get { return new Vector2(mWidth, mHeight); }
			set { mWidth = value.x; mHeight = value.y; }
		}

		public Vector2 center
		{
			get { return new Vector2(mX + mWidth / 2f, mY + mHeight / 2f); }
			set { mX = value.x - mWidth / 2f; mY = value.y - mHeight / 2f; }
		}

		public Vector2 min
		{
			get { return new Vector2(xMin, yMin); }
			set { xMin = value.x; yMin = value.y; }
		}

		public Vector2 max
		{
			get { return new Vector2(xMax, yMax); }
			set { xMax = value.x; yMax = value.y; }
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

		public bool Contains(Vector3 point)
		{
			return Contains(new Vector2(point.x, point.y));
		}

		public bool Contains(Vector3 point, bool allowInverse)
		{
			if (!allowInverse)
			{
				return Contains(point);
			}
			Rect r = MinMaxRect(Math.Min(xMin, xMax), Math.Min(yMin, yMax), Math.Max(xMin, xMax), Math.Max(yMin, yMax));
			return r.Contains(point);
		}

		public bool Overlaps(Rect other)
		{
			return other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
		}

		public bool Overlaps(Rect other, bool allowInverse)
		{
			Rect a = this;
			if (allowInverse)
			{
				a = MinMaxRect(Math.Min(a.xMin, a.xMax), Math.Min(a.yMin, a.yMax), Math.Max(a.xMin, a.xMax), Math.Max(a.yMin, a.yMax));
				other = MinMaxRect(Math.Min(other.xMin, other.xMax), Math.Min(other.yMin, other.yMax), Math.Max(other.xMin, other.xMax), Math.Max(other.yMin, other.yMax));
			}
			return a.Overlaps(other);
		}

		public static bool operator ==(Rect a, Rect b) { return a.mX == b.mX && a.mY == b.mY && a.mWidth == b.mWidth && a.mHeight == b.mHeight; }
		public static bool operator !=(Rect a, Rect b) { return !(a == b); }

		public bool Equals(Rect other) { return this == other; }
		public override bool Equals(object other) { return other is Rect && this == (Rect)other; }
		public override int GetHashCode() { return mX.GetHashCode() ^ (mWidth.GetHashCode() << 2) ^ (mY.GetHashCode() >> 2) ^ (mHeight.GetHashCode() >> 1); }

		public override string ToString()
		{
			return "(x:" + mX.ToString("F2") + ", y:" + mY.ToString("F2") + ", width:" + mWidth.ToString("F2") + ", height:" + mHeight.ToString("F2") + ")";
		}
	}
}
