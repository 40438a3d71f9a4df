/*
 * Drives music and ambient sound from game state: the current view, whether fleets are at peace or
 * in combat, and the mute settings. Setting CurrentView, the FleetManager peace callback and mute
 * changes update a theme, a screen and a secondary int, and these flag the music as dirty when
 * they change. Each Update asks ShouldRefreshMusic and, if needed, PlayCurrentMusic maps the state
 * to a desired MusicState and a MusicManager bank. Ambience runs separately through AudioEngine:
 * play and dispose callbacks record or clear the live SoundObjects so StopAllAmbience can stop or
 * fade them. Init must run before peace events can arrive, and Dispose unhooks that handler.
 */
using System;
using Game;
using Game.Controllers;
using Game.Controllers.Managers;
using Game.Entity;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Audio.AudioData;

/// <summary>
/// Passes itself as the property provider when ambience sounds are looked up, so HasAudioProperty
/// can be asked about the current view.
/// </summary>
public class AudioStateMixer : Singleton<AudioStateMixer>, IAudioPropertyProvider
{
	private enum GameScreen
	{
		BASE,
		PLANET,
		SECTOR,
		SPACE
	}

	private enum GameTheme
	{
		PEACE,
		COMBAT,
		INVASION
	}

	/// <summary>
	/// STING marks a one-off stinger; PlayCurrentMusic leaves it alone until MusicManager reports
	/// idle. NONE is the starting value of mMusicState.
	/// </summary>
	public enum MusicState
	{
		NONE,
		DEFAULT,
		TENSION,
		COMBAT_LOW,
		COMBAT_HIGH,
		COMBAT_END,
		STING
	}

	private bool mDisposed;

	private SoundInitParams mSoundInitParams_BattleJoinAppear;

	private SoundInitParams mSoundInitParams_AmbientOneShot;

	private SoundInitParams mSoundInitParams_Ambience;

	private SoundObject mAmbientOneShot;

	private SoundObject mAmbience;

	/// <summary>
	/// Set by StopAllAmbience so the next OnOneShotFinished skips its replay and resets the flag.
	/// </summary>
	private bool mDontRetriggerOneShot;

	private AudioStateMixer.MusicState mMusicState;

	private string mCurrentViewString = string.Empty;

	private GameTheme mState;

	private GameScreen mScreen;

	/// <summary>
	/// In peace this holds the screen enum value. In combat on the space screen, 0 to 3 select
	/// tension, low, high and end combat music.
	/// </summary>
	private int mSecondaryStateInfo;

	private int mLastPlayedSecondaryInfo;

	private AudioEventDescr mLastEventPlayed;

	private bool mMusicStateDirty;

	/// <summary>
	/// Counts outstanding non-peace notifications. Combat starts when it reaches 1, and peace
	/// resumes when it returns to 0.
	/// </summary>
	private int mCombatCount;

	private bool mMuteGlobal;

	private bool mMuteMusic;

	private bool mMuteSound;

	private bool mEventStoreMusic;

	private static readonly Logger log = Log.GetLoggerForClass(typeof(AudioStateMixer));

	private AudioStateMixer.MusicState mDesiredMusicState = MusicState.DEFAULT;

	/// <summary>
	/// Bank last sent to MusicManager by PlayDesiredMusicState. It is compared with the loading or
	/// playing bank to notice when something else, such as a stinger, took over.
	/// </summary>
	private string mLastBankName = string.Empty;

	/// <summary>
	/// This setter, like the two below, marks the music dirty only on a real change, so repeated
	/// writes of the same value do not restart music.
	/// </summary>
	private GameTheme State
	{
		get
		{
			return this.mState;
		}
		set
		{
			if (this.mState != value)
			{
				this.mMusicStateDirty = true;
			}
			this.mState = value;
		}
	}

	private GameScreen CurrentScreen
	{
		get
		{
			return this.mScreen;
		}
		set
		{
			if (this.mScreen != value)
			{
				this.mMusicStateDirty = true;
			}
			this.mScreen = value;
		}
	}

	public int SecondaryStateInfo
	{
		get
		{
			return this.mSecondaryStateInfo;
		}
		set
		{
			if (this.mSecondaryStateInfo != value)
			{
				this.mMusicStateDirty = true;
			}
			this.mSecondaryStateInfo = value;
		}
	}

	public void Init()
	{
		this.mDisposed = false;
		if (AudioSettings.Inst != null)
		{
			this.mMuteMusic = AudioSettings.Inst.MuteMusic;
			this.mMuteSound = AudioSettings.Inst.MuteSound;
		}
		// Removing before adding keeps a second Init call from registering the handler twice.
		Singleton<FleetManager>.Inst.OnPeaceStateChanged -= OnPeaceStateChanged;
		Singleton<FleetManager>.Inst.OnPeaceStateChanged += OnPeaceStateChanged;
	}

	public override void Dispose()
	{
		base.Dispose();
		// Set before stopping, so any later OnOneShotFinished callback does not replay the
		// one-shot.
		this.mDisposed = true;
		this.StopAllAmbience(true);
		Singleton<FleetManager>.Inst.OnPeaceStateChanged -= OnPeaceStateChanged;
	}

	public string CurrentView
	{
		get
		{
			return this.mCurrentViewString;
		}
		set
		{
			// Ambience for the old view fades out before the view string changes, because ambience
			// lookups query the view through HasAudioProperty.
			this.StopAllAmbience(false);
			this.mCurrentViewString = value;
			GameScreen cachedCurrentScreen = CurrentScreen;
			// An unrecognised view string leaves CurrentScreen as it was.
			if (this.mCurrentViewString == "base")
			{
				this.CurrentScreen = GameScreen.BASE;
			}
			else if (this.mCurrentViewString == "planet")
			{
				this.CurrentScreen = GameScreen.PLANET;
			}
			else if (this.mCurrentViewString == "sector")
			{
				this.CurrentScreen = GameScreen.SECTOR;
			}
			else if (this.mCurrentViewString == "space")
			{
				this.CurrentScreen = GameScreen.SPACE;
			}
			if (this.State == GameTheme.PEACE)
			{
				// For example, SECTOR stores 2. Music is stopped on a real screen change, unless a
				// stinger is playing.
				this.SecondaryStateInfo = (int)this.CurrentScreen;
				if (this.CurrentScreen != cachedCurrentScreen && mMusicState != MusicState.STING)
				{
					Singleton<MusicManager>.Inst.StopAll();
				}
			}
			else if (this.State == GameTheme.COMBAT && this.CurrentScreen != GameScreen.SPACE)
			{
				// Combat away from the space screen always maps to tension, so the secondary info
				// is reset to 0.
				this.SecondaryStateInfo = 0;
			}
			if (!this.mMuteGlobal && !this.mMuteSound)
			{
				this.PlayAmbience();
			}
		}
	}

	/// <summary>
	/// The "type" key matches the current view string. The "index" key matches only while the root
	/// view is a SectorView with that sector index. Any other key, or null, gives false.
	/// </summary>
	public bool HasAudioProperty(string key, string value)
	{
		string text;
		if ((text = key) != null)
		{
			if (text == "type")
			{
				return value == mCurrentViewString;
			}
			if (text == "index")
			{
				return Singleton<RootView>.Inst.CurrentView is SectorView && (Singleton<RootView>.Inst.CurrentView as SectorView).SectorIndex.ToString() == value;
			}
		}
		return false;
	}

	/// <summary>
	/// Global and music changes mark the music dirty so Update re-evaluates it. Unmuting music
	/// relies on that and starts nothing here. Sound muting only affects ambience, and unknown
	/// types are ignored.
	/// </summary>
	public void UpdateMuteSetting(string type, bool mute)
	{
		if (type == "global")
		{
			this.mMuteGlobal = mute;
			this.mMusicStateDirty = true;
			if (!mute)
			{
				this.PlayAmbience();
				return;
			}
			this.StopAllAmbience(false);
			Singleton<MusicManager>.Inst.StopAll();
		}
		else if (type == "music")
		{
			this.mMuteMusic = mute;
			this.mMusicStateDirty = true;
			if (mute)
			{
				Singleton<MusicManager>.Inst.StopAll();
			}
		}
		else if (type == "sound")
		{
			this.mMuteSound = mute;
			if (!mute)
			{
				this.PlayAmbience();
				return;
			}
			this.StopAllAmbience(false);
		}
	}

	public void Update(float dt)
	{
		if (this.ShouldRefreshMusic())
		{
			this.PlayCurrentMusic();
			this.mMusicStateDirty = false;
		}
	}

	/// <summary>
	/// Checks run in order: mutes block everything, then dirty or idle force a refresh. For
	/// example, if the loading bank equals mLastBankName, the result is false; if another bank is
	/// loading, it is true.
	/// </summary>
	private bool ShouldRefreshMusic()
	{
		if (this.mMuteGlobal || this.mMuteMusic)
		{
			return false;
		}
		if (this.mMusicStateDirty)
		{
			return true;
		}
		if (Singleton<MusicManager>.Inst.IsIdle)
		{
			return true;
		}
		if (Singleton<MusicManager>.Inst.IsCurrentlyLoading)
		{
			if (this.mLastBankName == Singleton<MusicManager>.Inst.CurrentlyLoadingEvent.BankObject.Bank)
			{
				return false;
			}
			return true;
		}
		if (Singleton<MusicManager>.Inst.CurrentlyPlayingEvent != null && this.mLastBankName != Singleton<MusicManager>.Inst.CurrentlyPlayingEvent.BankObject.Bank)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// mLastBankName is not updated, so ShouldRefreshMusic keeps asking for a refresh.
	/// PlayCurrentMusic then returns early until the stinger ends and the manager goes idle.
	/// </summary>
	public void PlayMusicStinger(string bankName)
	{
		this.mMusicState = MusicState.STING;
		Singleton<MusicManager>.Inst.Play(bankName, false);
	}

	public void PlayCurrentMusic()
	{
		if (mMusicState == MusicState.STING && !Singleton<MusicManager>.Inst.IsIdle)
		{
			return;
		}
		this.FindDesiredMusicState();
		// Music is replayed when the desired state or secondary info changed, when nothing is
		// playing, or when a bank other than the last one sent is playing.
		if (mMusicState != mDesiredMusicState || mLastPlayedSecondaryInfo != mSecondaryStateInfo || !Singleton<MusicManager>.Inst.IsPlaying || (Singleton<MusicManager>.Inst.CurrentlyPlayingEvent != null && Singleton<MusicManager>.Inst.CurrentlyPlayingEvent.BankObject.Bank != mLastBankName))
		{
			this.PlayDesiredMusicState();
			this.mMusicState = this.mDesiredMusicState;
			this.mLastPlayedSecondaryInfo = this.SecondaryStateInfo;
		}
	}

	/// <summary>
	/// The INVASION theme, and secondary values outside 0 to 3 on the space screen, leave the
	/// previous desired state unchanged.
	/// </summary>
	private void FindDesiredMusicState()
	{
		if (this.State == GameTheme.PEACE)
		{
			this.mDesiredMusicState = MusicState.DEFAULT;
		}
		else if (this.State == GameTheme.COMBAT)
		{
			if (this.CurrentScreen == GameScreen.SPACE)
			{
				if (this.SecondaryStateInfo == 0)
				{
					this.mDesiredMusicState = MusicState.TENSION;
				}
				else if (this.SecondaryStateInfo == 1)
				{
					this.mDesiredMusicState = MusicState.COMBAT_LOW;
				}
				else if (this.SecondaryStateInfo == 2)
				{
					this.mDesiredMusicState = MusicState.COMBAT_HIGH;
				}
				else if (this.SecondaryStateInfo == 3)
				{
					this.mDesiredMusicState = MusicState.COMBAT_END;
				}
			}
			else
			{
				this.mDesiredMusicState = MusicState.TENSION;
			}
		}
	}

	private void PlayDesiredMusicState()
	{
		string bankName = string.Empty;
		bool onlyPlayStinger = false;
		// Leaving combat stops tension or combat banks first, so the peace bank does not queue
		// behind them.
		if (this.State == GameTheme.PEACE && Singleton<MusicManager>.Inst.CurrentlyPlayingEvent != null && (Singleton<MusicManager>.Inst.CurrentlyPlayingEvent.BankObject.Bank == "musictension" || Singleton<MusicManager>.Inst.CurrentlyPlayingEvent.BankObject.Bank.Contains("musiccombat")))
		{
			Singleton<MusicManager>.Inst.StopAll();
		}
		// DEFAULT on the space screen with event music off yields an empty bank, so nothing is
		// played.
		if (this.mDesiredMusicState == MusicState.DEFAULT)
		{
			if (this.mEventStoreMusic)
			{
				bankName = "musicevent";
			}
			else if (this.CurrentScreen == GameScreen.BASE)
			{
				bankName = "musicbase";
			}
			else if (this.CurrentScreen == GameScreen.PLANET)
			{
				bankName = "musicplanet";
			}
			else if (this.CurrentScreen == GameScreen.SECTOR)
			{
				bankName = "musicsector";
			}
		}
		else
		{
			AudioEventDescr currentMusic = Singleton<MusicManager>.Inst.CurrentlyPlayingEvent;
			string currentMusicName = string.Empty;
			if (currentMusic != null)
			{
				currentMusicName = currentMusic.BankObject.Bank;
			}
			if (this.mDesiredMusicState == MusicState.TENSION)
			{
				bankName = "musictension";
				// The second Play argument is true only when switching to a different bank, for
				// example from musictension to musiccombatlow. The same check is repeated for each
				// combat state below.
				if (bankName != currentMusicName)
				{
					onlyPlayStinger = true;
				}
			}
			else if (this.mDesiredMusicState == MusicState.COMBAT_LOW)
			{
				bankName = "musiccombatlow";
				if (bankName != currentMusicName)
				{
					onlyPlayStinger = true;
				}
			}
			else if (this.mDesiredMusicState == MusicState.COMBAT_HIGH)
			{
				bankName = "musiccombathigh";
				if (bankName != currentMusicName)
				{
					onlyPlayStinger = true;
				}
			}
			else if (this.mDesiredMusicState == MusicState.COMBAT_END)
			{
				bankName = "musiccombatend";
				if (bankName != currentMusicName)
				{
					onlyPlayStinger = true;
				}
			}
		}
		// mLastBankName changes only when a bank is actually sent to Play.
		if (!string.IsNullOrEmpty(bankName))
		{
			Singleton<MusicManager>.Inst.Play(bankName, onlyPlayStinger);
			this.mLastBankName = bankName;
		}
	}

	/// <summary>
	/// Each call fetches fresh init params with this mixer as provider, attaches the callbacks and
	/// plays. A failed lookup only logs a warning. The one-shot also gets OnOneShotFinished on
	/// dispose, which replays the same params so it repeats.
	/// </summary>
	public void PlayAmbience()
	{
		this.mSoundInitParams_Ambience = Singleton<AudioEngine>.Inst.GetSoundFromBankName("ambienceloop", this);
		if (this.mSoundInitParams_Ambience != null)
		{
			this.mSoundInitParams_Ambience.OnPlay.Add(OnAmbiencePlayed);
			this.mSoundInitParams_Ambience.OnDispose.Add(OnAmbienceDisposed);
			Singleton<AudioEngine>.Inst.Play(this.mSoundInitParams_Ambience);
		}
		else
		{
			log.Warn("Cannot find ambienceloop for " + mCurrentViewString);
		}
		this.mSoundInitParams_AmbientOneShot = Singleton<AudioEngine>.Inst.GetSoundFromBankName("ambienceoneshot", this);
		if (this.mSoundInitParams_AmbientOneShot != null)
		{
			this.mSoundInitParams_AmbientOneShot.OnPlay.Add(OnOneShotPlayed);
			this.mSoundInitParams_AmbientOneShot.OnDispose.Add(OnOneShotDisposed);
			this.mSoundInitParams_AmbientOneShot.OnDispose.Add(OnOneShotFinished);
			Singleton<AudioEngine>.Inst.Play(this.mSoundInitParams_AmbientOneShot);
		}
		else
		{
			log.Warn("Cannot find ambienceoneshot for " + mCurrentViewString);
		}
	}

	/// <summary>
	/// Passing true stops the sounds at once; passing false fades them out. Clearing the one-shot
	/// params keeps OnOneShotFinished from replaying. mAmbience itself is cleared later by
	/// OnAmbienceDisposed.
	/// </summary>
	public void StopAllAmbience(bool immediate)
	{
		if (this.mAmbience != null)
		{
			if (immediate)
			{
				this.mAmbience.Stop();
			}
			else
			{
				this.mAmbience.FadeOut();
			}
		}
		this.mSoundInitParams_Ambience = null;
		if (this.mAmbientOneShot != null)
		{
			// Only set while a one-shot is live, so exactly one finish callback is suppressed.
			this.mDontRetriggerOneShot = true;
			if (immediate)
			{
				this.mAmbientOneShot.Stop();
			}
			else
			{
				this.mAmbientOneShot.FadeOut();
			}
			this.mAmbientOneShot = null;
		}
		this.mSoundInitParams_AmbientOneShot = null;
	}

	public void OnAmbiencePlayed(SoundObject so)
	{
		this.mAmbience = so;
	}

	private void OnAmbienceDisposed(SoundObject so)
	{
		// The identity check keeps a late dispose of an older loop from clearing a newer one.
		if (this.mAmbience == so)
		{
			this.mAmbience = null;
		}
	}

	public void OnOneShotPlayed(SoundObject so)
	{
		this.mAmbientOneShot = so;
	}

	private void OnOneShotDisposed(SoundObject so)
	{
		if (this.mAmbientOneShot == so)
		{
			this.mAmbientOneShot = null;
		}
	}

	public void OnOneShotFinished(SoundObject so)
	{
		// Replays only while the mixer is alive, params exist and no stop is pending. Otherwise it
		// clears the suppress flag for the next one-shot.
		if (!this.mDisposed && this.mSoundInitParams_AmbientOneShot != null && !this.mDontRetriggerOneShot)
		{
			Singleton<AudioEngine>.Inst.Play(this.mSoundInitParams_AmbientOneShot);
		}
		else
		{
			this.mDontRetriggerOneShot = false;
		}
	}

	/// <summary>
	/// Nested battles are counted. For example, two starts take the count to 1 and then 2, and only
	/// the first switches to COMBAT. Two ends take it to 1, still combat, and then 0, which
	/// switches to PEACE. The join sound params are looked up once and cached.
	/// </summary>
	public void OnPeaceStateChanged(bool peace, bool triggerSound = false)
	{
		if (!peace)
		{
			this.mCombatCount++;
			if (triggerSound)
			{
				if (this.mSoundInitParams_BattleJoinAppear == null)
				{
					this.mSoundInitParams_BattleJoinAppear = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattlejoinappear", null);
				}
				Singleton<AudioEngine>.Inst.Play(this.mSoundInitParams_BattleJoinAppear);
			}
		}
		else
		{
			this.mCombatCount--;
		}
		if (!peace && this.mCombatCount == 1)
		{
			if (mMusicState != MusicState.STING)
			{
				Singleton<MusicManager>.Inst.StopAll();
			}
			this.State = GameTheme.COMBAT;
			// A new combat always begins with tension music.
			this.SecondaryStateInfo = 0;
		}
		else if (peace && this.mCombatCount == 0)
		{
			if (mMusicState != MusicState.STING)
			{
				Singleton<MusicManager>.Inst.StopAll();
			}
			this.State = GameTheme.PEACE;
			// Restores the peace secondary info to the current screen value.
			this.SecondaryStateInfo = (int)this.CurrentScreen;
		}
		log.Info("OnPeaceStateChanged: ", peace, " | count now: ", this.mCombatCount, "\n");
	}

	/// <summary>
	/// Only describes the state for display and changes nothing.
	/// </summary>
	public string GetAudioStateInfo()
	{
		return "\nMusic State:  | " + this.State + " | " + this.SecondaryStateInfo + " | " + this.CurrentScreen;
	}

	/// <summary>
	/// 0 plays the lose stinger, 1 plays the win stinger, and any other value plays the draw
	/// stinger.
	/// </summary>
	public void PlayBattleOutcomeStinger(int outcome)
	{
		if (outcome == 0)
		{
			this.PlayMusicStinger("musiclose");
		}
		else if (outcome == 1)
		{
			this.PlayMusicStinger("musicwin");
		}
		else
		{
			this.PlayMusicStinger("musicdraw");
		}
	}

	/// <summary>
	/// Music is stopped and replayed right away, and the dirty flag is cleared so Update does not
	/// play it a second time.
	/// </summary>
	public void ToggleEventStoreMusic()
	{
		mEventStoreMusic = !mEventStoreMusic;
		Singleton<MusicManager>.Inst.StopAll();
		this.PlayCurrentMusic();
		this.mMusicStateDirty = false;
	}
}
