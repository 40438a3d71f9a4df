using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Engine.Audio;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using UnityEngine;

namespace Lib.Engine.Entity
{
	/// <summary>
	/// An entity with a display: its VisualDescr maps state names to display urls, and the state follows the entity's
	/// options (disabled, pressed, selected) and the descriptor's UpdateStates evaluated against the entity's context.
	/// </summary>
	public class Visual : Entity, IAudioPropertyProvider
	{
		private static Logger log = Log.GetLoggerForClass(typeof(Visual));

		public static string STATE_NORMAL = "normal";
		public static string STATE_DISABLED = "disabled";

		protected GfxDisplay mCurrentDisplay;
		protected string mCurrentState;
		protected string mCurrentUrl;
		protected Vector2 mHotSpot;

		private string mValue = string.Empty;

		public Visual() : base()
		{
		}

		public GfxDisplay CurrentDisplay
		{
			get { return mCurrentDisplay; }
		}

		public bool HasDisplay
		{
			get { return mCurrentDisplay != null; }
		}

		/// <summary>
		/// The point of the display that sits on the entity's position.
		/// </summary>
		public Vector2 HotSpot
		{
			get { return mHotSpot; }
			set { mHotSpot = value; }
		}

		public override Rect AbsArea
		{
			get
			{
				Vector2 abs = AbsPos;
				return new Rect(abs.x - mHotSpot.x, abs.y - mHotSpot.y, mArea.width, mArea.height);
			}
		}

		public virtual string Value
		{
			get { return mValue; }
			set { mValue = value; }
		}

		/// <summary>
		/// The state the descriptor's UpdateStates give for the current context (or the parent's state when UseParentState).
		/// </summary>
		public string CurrentUpdateState
		{
			get
			{
				VisualDescr vd = mDescr as VisualDescr;
				if (vd == null)
				{
					return STATE_NORMAL;
				}
				Visual parent = Parent as Visual;
				if (vd.UseParentState && parent != null)
				{
					return parent.CurrentState;
				}
				return vd.GetUpdateState(CurrentContext);
			}
		}

		/// <summary>
		/// The state to show now; derived entities add their own (pressed, off...).
		/// </summary>
		public virtual string CurrentState
		{
			get
			{
				if (IsDisabled)
				{
					return STATE_DISABLED;
				}
				return CurrentUpdateState;
			}
		}

		public override void Construct(Descr descr)
		{
			base.Construct(descr);
			VisualDescr vd = descr as VisualDescr;
			if (vd != null)
			{
				mHotSpot = vd.HotSpot.Val;
			}
		}

		protected override void InitVisual()
		{
			UpdateState();
			base.InitVisual();
		}

		public virtual void UpdateState()
		{
			SetState(CurrentState);
		}

		public override void UpdateBindsAndDisplay()
		{
			base.UpdateBindsAndDisplay();
			UpdateState();
			if (mCurrentDisplay != null)
			{
				mCurrentDisplay.SetContext(CurrentContext);
			}
		}

		/// <summary>
		/// Switches to a state and loads the display the descriptor names for it.
		/// </summary>
		public virtual void SetState(string label)
		{
			if (label == mCurrentState && mCurrentUrl != null)
			{
				return;
			}
			mCurrentState = label;
			OnStateChanged(label);

			VisualDescr vd = mDescr as VisualDescr;
			if (vd == null)
			{
				return;
			}
			string url = vd.GetState(label);
			if (url == null)
			{
				url = vd.GetState(STATE_NORMAL);
			}
			if (url != null && url != mCurrentUrl)
			{
				LoadDisplay(url);
			}
		}

		public event System.Action<string> OnVisualStateChanged;

		protected virtual void OnStateChanged(string label)
		{
			SendEntityEvent("OnStateChanged", label);
			if (OnVisualStateChanged != null)
			{
				OnVisualStateChanged(label);
			}
		}

		private void LoadDisplay(string url)
		{
			mCurrentUrl = url;
			Gfx.Inst.createInstance(url, Call<GfxDisplay>.Make<string>(OnDisplayLoaded, url));
		}

		private void OnDisplayLoaded(GfxDisplay disp, string url)
		{
			if (IsDisposed || url != mCurrentUrl)
			{
				// The entity went away or moved on to another state while this display loaded.
				disp.Dispose();
				return;
			}
			OnDisplayLoad(disp, url);
		}

		/// <summary>
		/// A display for the current state has loaded: it replaces the previous one at the entity's position.
		/// </summary>
		protected virtual void OnDisplayLoad(GfxDisplay disp, string dispUrl)
		{
			if (mCurrentDisplay != null && mCurrentDisplay != disp)
			{
				DisposeVisual(ref mCurrentDisplay);
			}
			mCurrentDisplay = disp;
			disp.SetContext(CurrentContext);
			Vector2 abs = AbsPos;
			disp.SetPosition(abs.x, abs.y);
		}

		protected void DisposeVisual(ref GfxDisplay disp)
		{
			if (disp != null)
			{
				disp.Dispose();
				if (disp == mCurrentDisplay)
				{
					mCurrentDisplay = null;
				}
				disp = null;
			}
		}

		public override void UpdateVisualPosition()
		{
			if (mCurrentDisplay != null)
			{
				Vector2 abs = AbsPos;
				mCurrentDisplay.SetPosition(abs.x, abs.y);
			}
			base.UpdateVisualPosition();
		}

		public override void Render(float posX, float posY)
		{
			base.Render(posX, posY);
			if (mCurrentDisplay != null)
			{
				mCurrentDisplay.SetPosition(posX, posY);
			}
		}

		public override Entity FindThisAt(Vector2 pos)
		{
			Entity hit = base.FindThisAt(pos);
			if (hit == null)
			{
				return null;
			}
			VisualDescr vd = mDescr as VisualDescr;
			if (vd != null && vd.HitMask != null)
			{
				Rect abs = AbsArea;
				return FindThisCoverageAt(pos.x - abs.x, pos.y - abs.y, 0, 0) > 0f ? this : null;
			}
			return this;
		}

		/// <summary>
		/// The share (0..1) of the hit mask that is solid in the square [min,max] around a point local to the area;
		/// without a hit mask the whole area counts as solid.
		/// </summary>
		public float FindThisCoverageAt(float localX, float localY, int min, int max)
		{
			VisualDescr vd = mDescr as VisualDescr;
			if (vd == null || vd.HitMask == null || vd.HitMaskWidth <= 0 || vd.HitMaskHeight <= 0 || mArea.width <= 0f || mArea.height <= 0f)
			{
				bool inside = localX >= 0f && localY >= 0f && localX < mArea.width && localY < mArea.height;
				return inside ? 1f : 0f;
			}
			int cx = (int)(localX * vd.HitMaskWidth / mArea.width);
			int cy = (int)(localY * vd.HitMaskHeight / mArea.height);
			int total = 0;
			int solid = 0;
			for (int dy = min; dy <= max; dy++)
			{
				for (int dx = min; dx <= max; dx++)
				{
					total++;
					int x = cx + dx;
					int y = cy + dy;
					if (x < 0 || y < 0 || x >= vd.HitMaskWidth || y >= vd.HitMaskHeight)
					{
						continue;
					}
					// The mask's rows run bottom-up like the texture it came from.
					int index = (vd.HitMaskHeight - 1 - y) * vd.HitMaskWidth + x;
					if (vd.HitMask[index] > 127)
					{
						solid++;
					}
				}
			}
			return total > 0 ? (float)solid / total : 0f;
		}

		/// <summary>
		/// Entities inherit the audio properties of their parents unless they answer themselves.
		/// </summary>
		public virtual bool HasAudioProperty(string key, string value)
		{
			Visual parent = Parent as Visual;
			return parent != null && parent.HasAudioProperty(key, value);
		}

		public virtual void DrawDebugBoundingBoxEntity()
		{
			Layer layer = GetLayer();
			if (layer != null && layer.RenderAction != null)
			{
				Rect area = AbsArea;
				layer.RenderAction.Debug.AddBox2D(area.x - 1, area.y - 1, area.width + 2, area.height + 2, Color32Utils.Yellow);
			}
		}

		public override void Dispose()
		{
			if (IsDisposed)
			{
				return;
			}
			DisposeVisual(ref mCurrentDisplay);
			mCurrentUrl = null;
			base.Dispose();
		}
	}
}
