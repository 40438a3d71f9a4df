using Lib.Engine.Audio;
using UnityEngine;

namespace Lib.Engine.Components
{
	/// <summary>
	/// Plays the click sound of a UI control: the sound bank named ClickBankName, looked up once by
	/// GenerateSips (again whenever the bank changes). Disabling the component mutes the control.
	/// </summary>
	public class UISoundScript : MonoBehaviour
	{
		[SerializeField]
		private string mClickBankName = string.Empty;

		private SoundInitParams mClickSip;
		private bool mSipsGenerated;

		public string ClickBankName
		{
			get { return mClickBankName; }
			set { mClickBankName = value; }
		}

		/// <summary>Looks up the sound parameters of the banks named on the component.</summary>
		public void GenerateSips()
		{
			mSipsGenerated = true;
			mClickSip = null;
			if (!string.IsNullOrEmpty(mClickBankName) && AudioEngine.Inst != null)
			{
				mClickSip = AudioEngine.Inst.GetSoundFromBankName(mClickBankName, null);
			}
		}

		private void Start()
		{
			if (!mSipsGenerated)
			{
				GenerateSips();
			}
		}

		// NGUI sends OnClick to the clicked object.
		private void OnClick()
		{
			if (!enabled)
			{
				return;
			}
			if (!mSipsGenerated)
			{
				GenerateSips();
			}
			if (mClickSip != null)
			{
				AudioEngine.Inst.Play(mClickSip);
			}
		}
	}
}
