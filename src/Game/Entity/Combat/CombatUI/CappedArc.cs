/*
 * Draws a range ring or arc sector around a point from five shapes. Two are inner and outer arc
 * caps cloned from one loaded cap shape, two are straight side caps cloned from a line shape, and
 * one is a fill between the caps. init starts three asynchronous shape loads. Each callback stores
 * its shapes and applies the NumQuads, visibility and alpha settings recorded so far, and
 * OnLoadComplete fires once the last one arrives. Until then IsLoading is true and Render does
 * nothing. Each Render converts server-space ranges and directions to iso coordinates for the arc
 * angles and radii.
 */
using System;
using UnityEngine;

using Lib.Core.Process;
using Lib.Core.Math;

using Lib.Core.Utils;

using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics;

namespace Game.Entity.Combat.CombatUI {
    public class CappedArc : Disposable, ICappedArc {
		public event Action OnLoadComplete;

        private IsoCartXForms mTransform;
        private GameView mGameView;

		private GfxShape mInnerCap;
		private GfxShape mOuterCap;
		private GfxShape mLeftCap;
		private GfxShape mRightCap;
		private GfxShape mFill;

        /// <summary>
        /// Starts false, so the shapes stay hidden and Render does nothing until SetVisible(true)
        /// is called.
        /// </summary>
        private bool mIsVisible;

		private float mCapWidth = 1f;
		/// <summary>
		/// The cap width, projected to iso space along the two diagonals once in init. RenderCap
		/// uses the x of the first and the y of the second to widen each ring around its range.
		/// </summary>
		private Vector2 mIsoArcWidthX;
		private Vector2 mIsoArcWidthY;

		private string mViewport;

		/// <summary>
		/// Alpha values read from the loaded shapes. The Alpha setter scales from these.
		/// </summary>
		private uint mCapAlphaStart;
		private uint mFillAlphaStart;
		/// <summary>
		/// -1 means not set. Load callbacks apply only a positive value.
		/// </summary>
		private int mNumQuads = -1;

        public float Alpha {
            set {
                if (mInnerCap == null || mOuterCap == null || mFill == null) {
                    return;
                }

                // Scales the loaded alphas and clamps at them: a start of 200 with value 0.5 gives
                // 100, while 1.5 stays at 200. Side caps are not changed.
                uint capAlpha = (uint)(value * mCapAlphaStart);
                uint fillAlpha = (uint)(value * mFillAlphaStart);

                if (capAlpha > mCapAlphaStart) {
                    capAlpha = mCapAlphaStart;
                }

                if (fillAlpha > mFillAlphaStart) {
                    fillAlpha = mFillAlphaStart;
                }

                Color32 col;

                col = mInnerCap.Color;
                col.a = (byte)capAlpha;
                mInnerCap.Color = col;
                col = mOuterCap.Color;
                col.a = (byte)capAlpha;
                mOuterCap.Color = col;

                col = mFill.Color;
                col.a = (byte)fillAlpha;
                mFill.Color = col;
            }
        }

		public int NumQuads {
			set {
				// Stored so that shapes loading later get it too. Side caps are not touched.
				mNumQuads = value;

				if (mInnerCap != null)
					mInnerCap.NumQuads = mNumQuads;

				if (mOuterCap != null)
					mOuterCap.NumQuads = mNumQuads;

				if (mFill != null)
					mFill.NumQuads = mNumQuads;
			}
		}

		public bool IsLoading {
            get {
                return mInnerCap == null || mOuterCap == null || mFill == null || mLeftCap == null || mRightCap == null;
            }
        }

        public void init(GameView gameView, string rootPath, string fillURL, string capURL, string viewport) {
            mGameView = gameView;

			mTransform = mGameView.Iso;
			mViewport = viewport;

			// Each load finishes through its own callback, and Render waits until all five shapes
			// have been stored.
			Singleton<Gfx>.Inst.CreateShape(rootPath + fillURL, mViewport, Call<GfxShape>.Make(OnFillShapeLoaded));
			Singleton<Gfx>.Inst.CreateShape(rootPath + capURL, mViewport, Call<GfxShape>.Make(OnArcCapLoaded));
			Singleton<Gfx>.Inst.CreateShape(rootPath + "line.txt", mViewport, Call<GfxShape>.Make(OnSideCapLoaded));

			// A server vector of length mCapWidth along each diagonal, SQRT1_2 per axis, converted
			// to iso space.
			mIsoArcWidthX = mTransform.serverToIsoCoords(MathUtils.SQRT1_2 * mCapWidth, MathUtils.SQRT1_2 * mCapWidth);
			mIsoArcWidthY = mTransform.serverToIsoCoords(MathUtils.SQRT1_2 * mCapWidth, -MathUtils.SQRT1_2 * mCapWidth);
		}

        public override void Dispose() {
            base.Dispose();

			SafeDispose(ref mInnerCap);
			SafeDispose(ref mOuterCap);
			SafeDispose(ref mLeftCap);
			SafeDispose(ref mRightCap);
			SafeDispose(ref mFill);
        }

        public void SetVisible(bool visible) {
			if (mInnerCap != null)
				mInnerCap.Visible = visible;
			if (mOuterCap != null)
				mOuterCap.Visible = visible;

			if (mLeftCap != null)
				mLeftCap.Visible = visible;
			if (mRightCap != null)
				mRightCap.Visible = visible;

			if (mFill != null)
				mFill.Visible = visible;

			mIsVisible = visible;
        }

        private void OnShapeLoaded() {
            if (!IsLoading && OnLoadComplete != null) {
                OnLoadComplete();
            }
        }

		private void OnArcCapLoaded(GfxShape shape) {
			// A shape that arrives after Dispose is disposed at once and not kept.
			if (IsDisposed) {
				shape.Dispose();
				return;
			}

			// One loaded shape serves as both caps: a clone becomes the inner cap and the original
			// becomes the outer cap.
			mInnerCap = shape.Clone(mViewport);
			mOuterCap = shape;

			if (mNumQuads > 0) {
				mInnerCap.NumQuads = mNumQuads;
				mOuterCap.NumQuads = mNumQuads;
			}

			mCapAlphaStart = mInnerCap.Color.a;

			if (!mIsVisible) {
				mInnerCap.Visible = false;
				mOuterCap.Visible = false;
			}

			OnShapeLoaded();
		}

		private void OnFillShapeLoaded(GfxShape shape) {
			if (IsDisposed) {
				shape.Dispose();
				return;
			}

			mFill = shape;

			if (mNumQuads > 0)
				mFill.NumQuads = mNumQuads;

			mFillAlphaStart = mFill.Color.a;

			if (!mIsVisible)
				mFill.Visible = false;

			OnShapeLoaded();
		}

		private void OnSideCapLoaded(GfxShape shape) {
			if (IsDisposed) {
				shape.Dispose();
				return;
			}

			mLeftCap = shape.Clone(mViewport);
			mRightCap = shape;

			// The side cap alpha is only a fallback. OnArcCapLoaded overwrites mCapAlphaStart when
			// the arc cap arrives later.
			if (mInnerCap == null)
				mCapAlphaStart = mLeftCap.Color.a;

			if (!mIsVisible) {
				mLeftCap.Visible = false;
				mRightCap.Visible = false;
			}

			OnShapeLoaded();
		}

		private void RenderCap(float range, GfxShape target) {
			if(target == null) {
				return;
			}

			// A range of 0 or less leaves the radii as they were. Otherwise the range is projected
			// along both diagonals, and the inside and outside radii are the projected range minus
			// and plus the iso cap half widths, so the cap band is centred on the range.
			if (range > 0f) {
				var coords = mTransform.serverToIsoCoords(MathUtils.SQRT1_2 * range, MathUtils.SQRT1_2 * range);
				var coords2 = mTransform.serverToIsoCoords(MathUtils.SQRT1_2 * range, -MathUtils.SQRT1_2 * range);

				target.SetArcRadiuses(coords.x - mIsoArcWidthX.x, -coords2.y - -mIsoArcWidthY.y, coords.x + mIsoArcWidthX.x, -coords2.y + -mIsoArcWidthY.y);
			}
		}

		private void RenderFill(GfxShape target) {
			if (target == null) {
				return;
			}

			// The fill spans from the inner cap's outer edge to the outer cap's inner edge. It
			// therefore needs RenderCap to have set both caps first, and Render keeps that order.
			target.SetArcRadiuses(mInnerCap.OutsideRadiusX, mInnerCap.OutsideRadiusY, mOuterCap.InsideRadiusX, mOuterCap.InsideRadiusY);
		}


		/// <summary>
		/// Renders a ship range circle around the origin with the given width, color and transformation (translation, rotation and scale).
		/// The range is in server units (1 square = 0.1 unit).
		/// </summary>
		//	even if color alpha 0 the arc is still "visible"
		public void Render(float x, float y, float rot, float direction, float arc, float minRange, float maxRange) {
			// Hidden or partly loaded arcs are skipped, so every shape used below is present.
			if (IsLoading || !mIsVisible)
				return;

			mInnerCap.SetArcPosition(x, y);
			mOuterCap.SetArcPosition(x, y);
			mFill.SetArcPosition(x, y);

			// The facing is the direction angle rotated by rot. A full circle, where arc equals 2π
			// within Single.Epsilon, skips the sector edges and keeps the angles at 0 and 2π.
			Vector2 baseDir = MathUtils.Vec2FromAngle(direction);
            
            var actualDir = MathUtils.GetRotatedVector(baseDir, rot);

            float fillStartAngle = 0;
            float fillEndArc = 2 * Mathf.PI;

            if (Mathf.Abs(arc - (2 * Mathf.PI)) > Single.Epsilon) {
                Vector2 leftDir, rightDir;
                leftDir = MathUtils.GetRotatedVector(actualDir, arc * 0.5f);
                rightDir = MathUtils.GetRotatedVector(actualDir, -(arc * 0.5f));

                leftDir = mTransform.serverToIsoCoords(leftDir.x, leftDir.y);
                rightDir = mTransform.serverToIsoCoords(rightDir.x, rightDir.y);

                float leftX, leftY, rightX, rightY, leftXMin, leftYMin, rightXMin, rightYMin;
                // mLeftCap is laid along rightDir and mRightCap along leftDir. Each runs from
                // minRange plus the cap width to maxRange minus it, so the side lines stop at the
                // arc caps.
                leftX = x + rightDir.x * (minRange + mCapWidth);
                leftY = y + rightDir.y * (minRange + mCapWidth);
                rightX = x + rightDir.x * (maxRange - mCapWidth);
                rightY = y + rightDir.y * (maxRange - mCapWidth);
                leftXMin = x + leftDir.x * (minRange + mCapWidth);
                leftYMin = y + leftDir.y * (minRange + mCapWidth);
                rightXMin = x + leftDir.x * (maxRange - mCapWidth);
                rightYMin = y + leftDir.y * (maxRange - mCapWidth);

                // so the caps dont stick out from the arc
                Vector2 rightDirPerp = MathUtils.GetRightPerp(rightDir);
                Vector2 leftDirPerp = MathUtils.GetLeftPerp(leftDir);

                // Each side line is shifted a quarter of its width along the edge's perpendicular.
                float w4L = mLeftCap.Descr.Width / 4;
                float w4R = mRightCap.Descr.Width / 4;

                leftX += rightDirPerp.x * w4L;
                leftY += rightDirPerp.y * w4L;
                rightX += rightDirPerp.x * w4L;
                rightY += rightDirPerp.y * w4L;

                leftXMin += leftDirPerp.x * w4R;
                leftYMin += leftDirPerp.y * w4R;
                rightXMin += leftDirPerp.x * w4R;
                rightYMin += leftDirPerp.y * w4R;

                mLeftCap.SetLine(leftX, leftY, rightX, rightY);
                mRightCap.SetLine(leftXMin, leftYMin, rightXMin, rightYMin);

                // Edge directions become ellipse angles by scaling with the outer cap's outside
                // radii. These are the radii set by the previous Render, since RenderCap runs
                // afterwards. The sweep runs from the right edge to the left edge, wrapped into
                // 0..2π: theta2 -0.5 and theta1 0.5 give (0.5 + 2π + 0.5) % 2π = 1.
                float theta2 = Mathf.Atan2(mOuterCap.OutsideRadiusX * rightDir.y,
                                         mOuterCap.OutsideRadiusY * rightDir.x);

                float theta1 = Mathf.Atan2(mOuterCap.OutsideRadiusX * leftDir.y,
                                         mOuterCap.OutsideRadiusY * leftDir.x);

                float delta_theta = (theta1 + 2 * Mathf.PI - theta2) % (2 * Mathf.PI);

                fillStartAngle = theta2;
                fillEndArc = delta_theta;
            }

            // All three arc shapes share the same start angle and sweep.
            mInnerCap.SetArcAngles(fillStartAngle, fillEndArc);
			mOuterCap.SetArcAngles(fillStartAngle, fillEndArc);
			mFill.SetArcAngles(fillStartAngle, fillEndArc);

			RenderCap(minRange, mInnerCap);
			RenderCap(maxRange, mOuterCap);
			RenderFill(mFill);
        }

        public void ArcUpdate(float x, float y, float minRange, float maxRange) {
            var tileSize = mGameView.Iso.GlobalTileSize;
            // Half a global tile is added to the outer range, then a full unrotated circle is
            // drawn.
            var tileSizeFactor = tileSize / 2f;
            maxRange += tileSizeFactor;
            Render(x, y, 0, 0, 2 * Mathf.PI, minRange, maxRange);
        }
    }
}
