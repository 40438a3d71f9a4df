/*
 * Converts positions between a cartesian tile grid, an isometric space and server space, where
 * server units equal cartesian units times mGlobalTileSize / mTileSize. Iso x is the sum of the
 * cartesian axes and iso y is their difference times the view sine. Server inputs are scaled down
 * to cartesian and then sent through the same transform, and the iso-to-server methods undo both
 * steps.
 */
using System;
using UnityEngine;

namespace Lib.Core.Math
{
	public class IsoCartXForms : TaldevexObject
	{
		private const float SQRT2 = 1.4142135f;

        /// <summary>
        /// Cached mTileSize / mGlobalTileSize, e.g. 0.01 for tile 1 and global 100; the next field
        /// also multiplies this by the view sine.
        /// </summary>
        private float mInverseGlobalTileSizeByTileSize;

        private float mInverseGlobalTileSizeByTileSizeByViewAngle;

		private float mTileSize = 1f;

		private float mViewAngle = 1f;

		public float mGlobalTileSize = 100f;

		public float TileSize
		{
			get
			{
				return this.mTileSize;
			}
		}

		public float GlobalTileSize
		{
			get
			{
				return this.mGlobalTileSize;
			}
		}

		public float ViewAngle
		{
			get
			{
				return this.mViewAngle;
			}
		}

        public IsoCartXForms(float tileSize, float viewAngle)
		{
			this.mTileSize = tileSize;
			// mViewAngle keeps this sine rather than the angle, and ViewAngle returns it. The
			// iso-to-cart methods divide by it, so a sine of 0 gives infinite or NaN results.
			this.mViewAngle = Mathf.Sin(viewAngle * MathUtils.TO_RADIANS);
            // Field initializers run before this body, so mGlobalTileSize is 100 here. Later
            // writes to that public field do not refresh either cached factor.
            this.mInverseGlobalTileSizeByTileSize = 1f / this.mGlobalTileSize * this.mTileSize;
            this.mInverseGlobalTileSizeByTileSizeByViewAngle = this.mInverseGlobalTileSizeByTileSize * this.mViewAngle;
		}

		/// <summary>
		/// With a sine of 0.5, cart (1, 0) maps to iso (1, -0.5).
		/// </summary>
		public Vector2 cartToIso(Vector2 cartCoords)
		{
			float x = cartCoords.y + cartCoords.x;
			float y = (cartCoords.y - cartCoords.x) * this.mViewAngle;
			return new Vector2(x, y);
		}

		public Vector2 cartToIsoCoords(float xPos, float yPos)
		{
			return new Vector2(yPos + xPos, (yPos - xPos) * this.mViewAngle);
		}

		public Vector2 isoToCart(Vector2 isoCoords)
		{
			// Inverse of cartToIso: y = (1 + -0.5 / 0.5) / 2 = 0 and x = 1 - 0 = 1 recovers cart
			// (1, 0).
			float y = (isoCoords.x + isoCoords.y / this.mViewAngle) / 2f;
			float x = isoCoords.x - y;
			return new Vector2(x, y);
		}

		public Vector2 isoToCartCoords(float xPos, float yPos)
		{
			float num = (xPos + yPos / this.mViewAngle) / 2f;
			float x = xPos - num;
			return new Vector2(x, num);
		}

        public void isoToCartCoords(float xPos, float yPos, out Vector2 ret)
        {
            ret.y = (xPos + yPos / this.mViewAngle) / 2f;
            ret.x = xPos - ret.y;
        }

        public Vector2 getCartesianGridCoordinatesAt(Vector2 mouseClick, bool cellLock = true)
        {
            // With sine 0.5 and tile 1, click (4, 1) gives 2 - 0.5 = 1.5 and 2 + 0.5 = 2.5,
            // floored to cell (1, 2); Floor sends -0.5 to -1.
            float num = mouseClick.x / 2f;
            float num2 = mouseClick.y * this.mViewAngle;
            float num3 = num + num2;
            float num4 = num - num2;
            if (cellLock)
            {
                return new Vector2(Mathf.Floor(num4 / this.mTileSize), Mathf.Floor(num3 / this.mTileSize));
            }
            return new Vector2(num4 / this.mTileSize, num3 / this.mTileSize);
        }

        public Vector2 cartGridToIsoCellCenter(Vector2 cartCoords, float xScale = 1, float yScale = 1)
        {
            // Cell (2, 3) with tile 1 becomes (2.5, 3.5), which is iso (6, 0.5) at sine 0.5.
            var v2 = new Vector2((cartCoords.x + 0.5f * xScale) * this.mTileSize, (cartCoords.y + 0.5f * yScale) * this.mTileSize);
            return this.cartToIso(v2);
        }

        public Vector2 getIsoOffsetFromSize(Vector2 size)
        {
            // A size of (1, 1) gives a zero offset; (3, 1) with tile 1 gives cart (1, 0), which is
            // iso (1, -sine).
            var v2 = new Vector2(0.5f * (size.x - 1.0f) * this.mTileSize, 0.5f * (size.y - 1.0f) * this.mTileSize);
            return this.cartToIso(v2);
        }

        public float serverToIsoLength(float isodx, float isody, float serverLen)
        {
            var xs = this.mInverseGlobalTileSizeByTileSize * Mathf.Sqrt(2.0f);
            var ys = this.mInverseGlobalTileSizeByTileSizeByViewAngle * Mathf.Sqrt(2.0f);

            // Radius of an ellipse with semi-axes xs and ys along direction (isodx, isody), times
            // serverLen. Direction (1, 0) gives xs * serverLen, a longer direction divides the
            // result by its length, and (0, 0) divides by zero.
            var result = (xs * ys / Mathf.Sqrt(ys * isodx * (ys * isodx) + xs * isody * (xs * isody))) * serverLen;

            return result;
        }

        public Vector2 serverToIsoCoords(Vector2 v)
        {
            return cartToIsoCoords((v.x / mGlobalTileSize) * mTileSize, (v.y / mGlobalTileSize) * mTileSize);
        }

        public Vector2 serverToIsoCoords(float x, float y)
        {
            return cartToIsoCoords((x / mGlobalTileSize) * mTileSize, (y / mGlobalTileSize) * mTileSize);
        }

        public void serverToIsoCoords(float x, float y, out Vector2 ret)
        {
            // Uses the cached factors: server (100, 0) with tile 1, global 100 and sine 0.5 gives
            // (1, -0.5), the same as the other overloads.
            ret.x = (x + y) * mInverseGlobalTileSizeByTileSize;
            ret.y = (y - x) * mInverseGlobalTileSizeByTileSizeByViewAngle;
        }

        public Vector2 scaledCoord(float x, float y)
        {
            return new Vector2((x / mGlobalTileSize) * mTileSize, (y / mGlobalTileSize) * mTileSize);
        }

		public Vector2 isoToServerCoords(float x, float y)
		{
			Vector2 vector = this.isoToCartCoords(x, y);
			vector.x = vector.x / this.mTileSize * this.mGlobalTileSize;
			vector.y = vector.y / this.mTileSize * this.mGlobalTileSize;
			return vector;
		}

        public void isoToServerCoord(float x, float y, out Vector2 ret)
        {
            this.isoToCartCoords(x, y, out ret);
            ret.x = ret.x / this.mTileSize * this.mGlobalTileSize;
            ret.y = ret.y / this.mTileSize * this.mGlobalTileSize;
        }

		public Matrix4x4 getIsoMatrix()
		{
			float d = this.mTileSize / this.mGlobalTileSize;
			// These x and y scales equal xs and ys in serverToIsoLength.
			return Matrix4x4.Scale(new Vector3(1f * (SQRT2 * d), this.mViewAngle * SQRT2 * d, 1f));
		}
	}
}
