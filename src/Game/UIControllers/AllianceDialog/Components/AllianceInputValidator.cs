/*
 * Holds the length limits for alliance name, tag, description, announcement and notice text, and
 * checks input against them and a profanity filter. The field defaults apply until Init replaces
 * each limit found under objects.BaseAlliance in the context. The per-character validators take
 * the text, the index and the added character, and return '\0' to reject it. The whole-string
 * checks return whether a finished value passes.
 */
using System.Text;

using UnityEngine;

using Lib.Engine.GameData;

using Lib.Core.Utils;

using Game.Utils;

namespace Game.UIControllers.AllianceDialog.Components
{
    public class AllianceInputValidator : MonoBehaviour
    {
        private int mDescLengthMin = 0;
        private int mNameLengthMin = 1;

        private int mNameLengthMax = 100;
        private int mTagLengthMin = 1;
        private int mTagLengthMax = 50;
	private int mDescLengthMax = 1000;
	private int mAnnounceLengthMax = 50;
	private int mNoticeLengthMax = 500;

	public int NameLengthMax { get { return mNameLengthMax; } }
	public int TagLengthMax { get { return mTagLengthMax; } }
	public int DescLengthMax { get { return mDescLengthMax; } }
	public int AnnounceLengthMax { get { return mAnnounceLengthMax; } }
	public int NoticeLengthMax { get { return mNoticeLengthMax; } }
	public int NoticeLinesMax { get ; set; }

        /// <summary>
        /// Limits missing from the context keep their current values, and nothing changes if the
        /// whole context is absent. NoticeLinesMax is not set here.
        /// </summary>
        public void Init()
        {
            Context allianceLimits = Context.Root.Exists("objects.BaseAlliance") as Context;
            if (allianceLimits != null)
            {
                int value;
                if (allianceLimits.TryGetValue("nameLengthMin", out value))
                {
                    mNameLengthMin = value;
                }
                if (allianceLimits.TryGetValue("nameLengthMax", out value))
                {
                    mNameLengthMax = value;
                }
                if (allianceLimits.TryGetValue("tagLengthMin", out value))
                {
                    mTagLengthMin = value;
                }
                if (allianceLimits.TryGetValue("tagLengthMax", out value))
                {
                    mTagLengthMax = value;
                }
                if (allianceLimits.TryGetValue("descLengthMin", out value))
                {
                    mDescLengthMin = value;
                }
                if (allianceLimits.TryGetValue("descLengthMax", out value))
                {
                    mDescLengthMax = value;
                }
		if (allianceLimits.TryGetValue("announceLengthMax", out value))
		  {
		    mAnnounceLengthMax = value;
		  }
		if (allianceLimits.TryGetValue("noticeLengthMax", out value))
		  {
		    mNoticeLengthMax = value;
		  }
            }
        }

        /// <summary>
        /// The filter gets the added character plus the character just before the insertion point,
        /// with '\0' passed at index 0.
        /// </summary>
        public char AllianceNameValidate(StringBuilder text, int charIndex, char addedChar)
        {
	    bool ok = !Singleton<ProfanityFilter>.Inst.IsBadAllianceNameInput(addedChar,
		charIndex == 0 ? '\0' : text[charIndex - 1]);
            return ok ? addedChar : '\0';
        }

        public char AllianceTagValidate(StringBuilder text, int charIndex, char addedChar)
        {
	    bool ok = !Singleton<ProfanityFilter>.Inst.IsBadAllianceTagInput(addedChar,
		charIndex == 0 ? '\0' : text[charIndex - 1]);
	    return ok ? addedChar : '\0';
        }

        /// <summary>
        /// Unlike name and tag, only the added character is passed to the filter.
        /// </summary>
        public char AllianceDescriptionValidate(StringBuilder text, int charIndex, char addedChar)
        {
	    bool ok = !Singleton<ProfanityFilter>.Inst.IsBadAllianceDescriptionInput(addedChar);
	    return ok ? addedChar : '\0';
        }

	/// <summary>
	/// Announcement and notice input accept every character; only their length is checked, by the
	/// matching Valid methods.
	/// </summary>
	public char AllianceAnnounceValidate(StringBuilder text, int charIndex, char addedChar) {
	  return addedChar;
	}

	public char AllianceNoticeValidate(StringBuilder text, int charIndex, char addedChar) {
	  return addedChar;
	}

        /// <summary>
        /// Length bounds are inclusive. With the defaults 1 and 100, a 100-character name passes
        /// the length test and a 101-character name fails.
        /// </summary>
        public bool AllianceNameValid(string text)
        {
	    bool ok = text.Length >= mNameLengthMin && text.Length <= mNameLengthMax && ! Singleton<ProfanityFilter>.Inst.IsBadAllianceName(text);
            return ok;
        }

	public bool AllianceTagValid(string text)
        {
	    bool ok = text.Length >= mTagLengthMin && text.Length <= mTagLengthMax && !
	      Singleton<ProfanityFilter>.Inst.IsBadAllianceTag(text);
	    return ok;
	}

	/// <summary>
	/// Description, announcement and notice checks look only at length and skip the profanity
	/// filter.
	/// </summary>
	public bool AllianceDescriptionValid(string text)
        {
	    bool ok = text.Length >= mDescLengthMin && text.Length <= mDescLengthMax;
            return ok;
        }

	public bool AllianceAnnounceValid(string text) {
	  bool ok = text.Length <= mAnnounceLengthMax;
	  return ok;
	}

	public bool AllianceNoticeValid(string text) {
	  bool ok = text.Length <= mNoticeLengthMax;
	  return ok;
	}

	/// <summary>
	/// Short checks test only the lower bound, so text over the maximum is not short but is still
	/// invalid. With the default description minimum of 0, AllianceDescriptionShort is never true.
	/// </summary>
	public bool AllianceNameShort(string text) {
	  return text.Length < mNameLengthMin;
	}

	public bool AllianceTagShort(string text) {
	  return text.Length < mTagLengthMin;
	}

	public bool AllianceDescriptionShort(string text) {
	  return text.Length < mDescLengthMin;
	}

    }
}
