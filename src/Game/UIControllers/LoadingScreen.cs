using System;
using Game.Entity;
using Lib.Core.Logging;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers
{
	/// <summary>
	/// The full-screen loading screen, held by the Game's inspector. Each finished load step adds
	/// its weight to the progress bar (the weights of one load add up to LoadUnits); its text cycles
	/// through the loading hints; a load that runs past LoadingTimeout shows the slow-loading notice,
	/// unless the timer is switched off (a dialog waits for the player).
	/// </summary>
	public class LoadingScreen : MonoBehaviour
	{
		private static Logger log = Log.GetLoggerForClass(typeof(LoadingScreen));

		[Serializable]
		public struct ViewBackground
		{
			public RootView.ViewType View;
			public GameObject Background;
		}

		[SerializeField] private GameObject Root;
		[SerializeField] private UIProgressBar ProgressBar;
		[SerializeField] private float LoadUnits = 10f;
		[SerializeField] private UILocalize LoadingText;
		[SerializeField] private string[] LoadingTextKeys = new string[0];
		[SerializeField] private GameObject DownloadingIndicator;
		[SerializeField] private GameObject SlowLoadingNotice;
		[SerializeField] private float LoadingTimeout = 30f;
		[SerializeField] private ViewBackground[] Backgrounds = new ViewBackground[0];

		private bool mEnabled = true;
		private float mLoaded;
		private float mEnabledTime;
		private float mDisabledAt;
		private int mTextIndex = -1;
		private bool mDisableLoadingTimer;

		public bool IsEnabled
		{
			get { return mEnabled; }
		}

		/// <summary>Share of the load done, 0 to 1.</summary>
		public float Progress
		{
			get { return LoadUnits > 0f ? Mathf.Clamp01(mLoaded / LoadUnits) : 1f; }
		}

		/// <summary>Stops (true) or restarts (false) the slow-loading timer.</summary>
		public bool DisableLoadingTimer
		{
			get { return mDisableLoadingTimer; }
			set
			{
				mDisableLoadingTimer = value;
				mEnabledTime = 0f;
				SetActive(SlowLoadingNotice, false);
			}
		}

		/// <summary>Seconds since the screen was last taken down; 0 while it is up.</summary>
		public float TimeSinceLoadingScreenDisabled
		{
			get { return mEnabled ? 0f : Time.realtimeSinceStartup - mDisabledAt; }
		}

		/// <summary>A load step finished: add its weight to the bar (a negative weight takes progress back).</summary>
		public void ItemFinishedLoading(float amount)
		{
			mLoaded = Mathf.Clamp(mLoaded + amount, 0f, LoadUnits);
			mEnabledTime = 0f;
			UpdateProgressBar();
		}

		public void NextLoadingText()
		{
			if (LoadingTextKeys == null || LoadingTextKeys.Length == 0 || LoadingText == null)
			{
				return;
			}
			mTextIndex = (mTextIndex + 1) % LoadingTextKeys.Length;
			LoadingText.key = LoadingTextKeys[mTextIndex];
			LoadingText.Localize();
		}

		/// <summary>Puts the screen up for a load of the given view, with the bar back at zero.</summary>
		public void Enable(RootView.ViewType viewType)
		{
			log.Info("Enable loading screen for ", viewType);
			mEnabled = true;
			mLoaded = 0f;
			mEnabledTime = 0f;
			SetActive(Root, true);
			SetActive(SlowLoadingNotice, false);
			for (int i = 0; i < Backgrounds.Length; i++)
			{
				SetActive(Backgrounds[i].Background, Backgrounds[i].View == viewType);
			}
			UpdateProgressBar();
		}

		public void Disable()
		{
			if (mEnabled)
			{
				log.Info("Disable loading screen");
				mDisabledAt = Time.realtimeSinceStartup;
			}
			mEnabled = false;
			SetActive(Root, false);
			SetActive(SlowLoadingNotice, false);
			SetActive(DownloadingIndicator, false);
		}

		/// <summary>Shows that data is being downloaded (asset bundles) rather than read.</summary>
		public void SetDownloading(bool downloading)
		{
			SetActive(DownloadingIndicator, downloading);
		}

		private void Update()
		{
			if (!mEnabled || mDisableLoadingTimer || LoadingTimeout <= 0f)
			{
				return;
			}
			mEnabledTime += Time.unscaledDeltaTime;
			if (mEnabledTime >= LoadingTimeout && SlowLoadingNotice != null && !SlowLoadingNotice.activeSelf)
			{
				log.Warn("Loading is taking longer than ", LoadingTimeout, "s; progress ", Progress);
				SlowLoadingNotice.SetActive(true);
			}
		}

		private void UpdateProgressBar()
		{
			if (ProgressBar != null)
			{
				ProgressBar.value = Progress;
			}
		}

		private static void SetActive(GameObject obj, bool active)
		{
			if (obj != null)
			{
				obj.SetActive(active);
			}
		}
	}
}
