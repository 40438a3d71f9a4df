/*
 * Shows one text message beside the mouse pointer and uses the component's enabled flag as its
 * visible state. Awake disables it and parks the show tweens at their start. ShowTooltip enables
 * it and plays the show tweens, Update moves it to the pointer each frame while enabled, and
 * ClearTooltip hides it only for the caller that last showed it.
 */
namespace Game.UIControllers.Tooltip
{
	using Lib.Engine.Entity.UI.UIManagement;
	using UnityEngine;

	public class TooltipUIController : DialogController
	{
		#region Serialized Fields

		[SerializeField]
		private UITweener[] ShowTweens;

		[SerializeField]
		private UITweener[] HideTweens;

		[SerializeField]
		private UIWidget Background;

		[SerializeField]
		private UILabel Text;

		#endregion

		#region Fields

		private Transform mTrans;

		private object mTooltipCaller;

		private Vector3 mSize = Vector3.one;

		private Vector3 mPos = Vector3.zero;

		#endregion

		#region Methods

		protected override void Awake()
		{
			base.Awake();

			this.enabled = false;

			this.mTrans = this.transform;

			if (this.HideTweens != null)
			{
				foreach (var tween in this.HideTweens)
				{
					tween.enabled = false;
				}
			}

			if (this.ShowTweens != null)
			{
				foreach (var tween in this.ShowTweens)
				{
					tween.ResetToBeginning();
					tween.enabled = false;
				}
			}
		}

		/// <summary>
		/// Stops the opposite tween set and restarts the chosen set from its beginning, so a hide
		/// that interrupts a half-played show starts from a known state.
		/// </summary>
		private void PlayTween(bool show)
		{
			var first = this.HideTweens;
			var second = this.ShowTweens;

			if (!show)
			{
				first = this.ShowTweens;
				second = this.HideTweens;
			}

			if (first != null)
			{
				foreach (var tween in first)
				{
					tween.enabled = false;
				}
			}

			if (second != null)
			{
				foreach (var tween in second)
				{
					tween.ResetToBeginning();
					tween.PlayForward();
				}
			}
		}

		/// <summary>
		/// Works in viewport fractions from 0 to 1. The background's size plus its local offset
		/// becomes a fraction of the screen, x is capped so that fraction still fits to the right,
		/// and y is kept at least that high; a background 0.2 wide keeps x at most 0.8, and y 0.05
		/// with a 0.1 high background becomes 0.1.
		/// </summary>
		protected void Update()
		{
			this.mPos = Input.mousePosition;
			this.mPos.x = Mathf.Clamp01(this.mPos.x / Screen.width);
			this.mPos.y = Mathf.Clamp01(this.mPos.y / Screen.height);

			var cam = UICamera.mainCamera;
			var scale = cam.orthographicSize / this.mTrans.parent.lossyScale.y;
			var pixel = Screen.height * 0.5f / scale;
			this.mSize = this.Background.localSize;
			this.mSize += this.Background.cachedTransform.localPosition;
			var bgWidth = pixel * this.mSize.x / Screen.width;
			var bgHeight = pixel * this.mSize.y / Screen.height;
			var bgSize = new Vector2(bgWidth, bgHeight);
			this.mPos.x = Mathf.Min(this.mPos.x, 1 - bgSize.x);
			this.mPos.y = Mathf.Max(this.mPos.y, bgSize.y);

			this.mTrans.position = cam.ViewportToWorldPoint(this.mPos);
			this.mPos = this.mTrans.localPosition;
			// After converting back from world space, the local position is rounded to whole
			// units.
			this.mPos.x = Mathf.Round(this.mPos.x);
			this.mPos.y = Mathf.Round(this.mPos.y);
			this.mTrans.localPosition = this.mPos;
		}

		public void ShowTooltip(object caller, string message)
		{
			this.mTooltipCaller = caller;
			this.Text.text = message;

			// When already showing, only the text and caller change, so repeated calls do not
			// restart the tweens; otherwise Update runs at once so the first frame is already at
			// the pointer.
			if (!this.enabled)
			{
				this.PlayTween(true);
				this.enabled = true;
				this.Update();
			}
		}

		public void ClearTooltip(object caller)
		{
			if (this.mTooltipCaller != caller)
			{
				return;
			}

			this.mTooltipCaller = null;
			this.enabled = false;
			this.PlayTween(false);
		}

		#endregion
	}
}
