/*
 * Parses a player descriptor of the form id:name or id:name:tag, turning underscores into spaces,
 * and builds display strings from the parts. A missing colon, or one at the start, leaves all
 * fields null and IsValid false. When no tag is given it is stored as "0", which
 * IsAllianceTagValid treats as having no alliance.
 */
using Lib.Core.Utils;

namespace Game.UIControllers.ChatDialog.Data
{
    public struct ChatPlayerInfo
    {
        public ChatPlayerInfo(string str)
        {
            // Example: 42:Big_Al:ACE gives id 42, name Big Al and tag ACE, while 42:Big_Al gives
            // tag 0.
            int index = str.IndexOf(':');
            if ((index > 0) && (str.Length > index))
            {
                mPlayerInfo = str;

                mId = str.Substring(0, index);
                mName = str.Substring(index + 1);
                // Underscores are replaced before the second split, so a tag containing
                // underscores also ends up with spaces.
                mName = mName.Replace('_', ' ');

                index = mName.IndexOf(':');
                if ((index > 0) && (mName.Length > index))
                {
                    mAllianceTag = mName.Substring(index + 1);
                    mName = mName.Substring(0, index);
                }
                else
                {
                    mAllianceTag = "0";
                }
            }
            else
            {
                mPlayerInfo = null;
                mId = null;
                mName = null;
                mAllianceTag = null;
            }
        }


        public bool IsValid { get { return (mId != null) && (mName != null) && (mPlayerInfo != null) && (mAllianceTag != null); } }
        public string Id { get { return mId; } }
        public string Name { get { return mName; } }
        public string AllianceTag { get { return mAllianceTag; } }

        public bool IsAllianceTagValid
        {
            get { return (mAllianceTag != null) && (mAllianceTag != "0"); }
        }

        public string FullName
        {
            // The tag is wrapped in the HTML entity codes for square brackets. For tag ACE, name
            // Big Al and id 42 this gives [ACE]Big Al-42 once the entities are rendered, and Big
            // Al-42 without a valid tag.
            get { return StringUtil.EmptyStringBuilder.Append(IsAllianceTagValid ? "&#91;" + mAllianceTag + "&#93;" : string.Empty).Append(Name).Append('-').Append(Id).ToString(); }
        }

        public string TaglessName
        {
            get { return StringUtil.EmptyStringBuilder.Append(Name).Append('-').Append(Id).ToString(); }
        }

        public bool IsLocalPlayer
        {
            // Compares the parsed id string with the configured user id.
            get { return Singleton<Config>.Inst.USER_ID == mId; }
        }

        public bool IsValidPlayer
        {
            // Only the placeholder value 0 is rejected here. An info whose fields are null still
            // passes, so check IsValid as well.
            get { return (mId != "0") && (mName != "0"); }
        }

        public string PlayerInfo { get { return mPlayerInfo; } }

        //--------------------------------------------------------------------------------------------------------------
        // Private data.
        //--------------------------------------------------------------------------------------------------------------
        private string mId;
        private string mName;
        private string mAllianceTag;
        private string mPlayerInfo;
    }
}
