/*
 * Shows a numeric badge bound to game-data context. The bind string is processed against the
 * context and parsed as an integer. Each new count updates the label, hides the object when the
 * count is zero or less, and raises OnValueChanged.
 */
using Lib.Core.Utils;

namespace UIControllers.Breadcrumb
{
	public class BreadcrumbCounterController : Lib.Engine.Components.ContextBindComponent
	{
		public string BindString = string.Empty;

		private int mCurrentCount;

		[UnityEngine.SerializeField]
		private UILabel CounterLabel;

		public event System.Action<int> OnValueChanged;

		public int CurrentCount
		{
			get
			{
				return this.mCurrentCount;
			}
			set
			{
				this.mCurrentCount = value;
				this.CounterLabel.text = this.mCurrentCount.ToString();
				this.AdjustVisibility();
				if (this.OnValueChanged != null)
				{
					this.OnValueChanged(this.mCurrentCount);
				}
			}
		}

		protected override void Awake()
		{
			// With a bind string the count comes from the context; without one it starts at 0,
			// which hides the object.
			if (this.BindString != string.Empty)
			{
				this.ForceFullRebind();
			}
			else
			{
				this.CurrentCount = 0;
			}
			base.Awake();
		}

		public void SetCounter(int value)
		{
			this.CurrentCount = value;
		}

		public void IncreaseCounter(int amount)
		{
			// A negative amount lowers the count, and reaching 0 or less hides the badge.
			this.CurrentCount += amount;
		}

		private void AdjustVisibility()
		{
			NGUITools.SetActive(this.gameObject, this.mCurrentCount > 0);
		}

		public void SetBindString(string value)
		{
			this.BindString = value;
			this.ForceFullRebind();
		}

		public override string GetBindString()
		{
			return this.BindString;
		}

		protected override void UpdateValue(Lib.Engine.GameData.Context context)
		{
			int num = 0;
			// A result that does not parse leaves the count unchanged: "4" sets 4, while "" keeps
			// the old value.
			if (int.TryParse(context.Process(this.BindString), out num))
			{
				this.CurrentCount = num;
			}
		}
	}
}
