/*
 * Holds one chat message, either parsed from a raw chat line or built directly for a system line
 * about a player. A player line is split on '@' into three pieces: a player part, an
 * attribute-and-timestamp part, and a body that may itself contain '@'. The player part goes to
 * ChatPlayerInfo, and the body is kept raw and also sanitised and truncated for display. Other
 * message types keep the given string as the body, unchanged, with an empty player. IsValid tells
 * callers whether parsing produced usable fields.
 */
using Lib.Core.Utils;
using System;

namespace Game.UIControllers.ChatDialog.Data
{
    public struct ChatMessageInfo
    {
        /// <summary>
        /// Builds a system line tied to a given player. The body is cut to maxCharacters but not
        /// sanitised, while mUnsanitaryBody keeps the full input.
        /// </summary>
        public ChatMessageInfo(ChatMessageType messageType, ChatPlayerInfo player, string str, int maxCharacters)
        {
            DebugUtils.Assert(messageType == ChatMessageType.SystemPlayerLine);
            mMessageType = messageType;

            mPlayer = player;
            mBody = mUnsanitaryBody = str;
            mTimeStamp = string.Empty;

            mAttributes = ChatMessageAttribute.None;

            if ((mBody != null) && (mBody.Length > maxCharacters))
            {
                mBody = mBody.Substring(0, maxCharacters);
            }
        }


        public ChatMessageInfo(ChatMessageType messageType, string str, int maxCharacters)
        {
            mMessageType = messageType;

            if (mMessageType == ChatMessageType.PlayerLine)
            {
                // Example: 12:Bob@X:1700@hi@there splits into four parts. Part 0 is the player,
                // part 1 holds the attributes and the timestamp, and parts 2 and 3 are rejoined
                // with '@' into the body hi@there.
                string[] strArray = str.Split('@');
                if (strArray.Length >= 3)
                {
                    mPlayer = new ChatPlayerInfo(strArray[0]);

                    int index = strArray[1].IndexOf(':');
                    if (index > 0)
                    {
                        // Enum.Parse accepts a member name or a numeric value and throws on text
                        // it cannot match, so a bad attribute field raises an exception rather
                        // than giving an invalid message.
                        mAttributes = (ChatMessageAttribute)Enum.Parse(typeof(ChatMessageAttribute), strArray[1].Substring(0, index));

                        // A colon at the very end of part 1 gives an empty timestamp.
                        if (strArray[1].Length > index)
                        {
                            mTimeStamp = strArray[1].Substring(index + 1);
                        }
                        else
                        {
                            mTimeStamp = ZERO_STR;
                        }
                    }
                    else
                    {
                        // If part 1 has no colon, or only one at position 0, the message is
                        // treated as private with timestamp 0.
                        mAttributes = ChatMessageAttribute.Private;
                        mTimeStamp = ZERO_STR;
                    }

                    mUnsanitaryBody = string.Join(AT_STR, strArray, 2, strArray.Length - 2);
                    mBody = StringUtil.SanitiseUserStringForDisplay(mUnsanitaryBody);
                }
                else
                {
                    // Fewer than three parts leaves the body and timestamp null and the player
                    // invalid, so IsValid returns false.
                    mPlayer = new ChatPlayerInfo();
                    mBody = null;
                    mUnsanitaryBody = null;
                    mAttributes = ChatMessageAttribute.None;
                    mTimeStamp = null;
                }

                // Truncation runs after sanitising, so the limit counts characters of the display
                // string, not of the raw body.
                if ((mBody != null) && (mBody.Length > maxCharacters))
                {
                    mBody = mBody.Substring(0, maxCharacters);
                }
            }
            else
            {
                mPlayer = new ChatPlayerInfo();
                mBody = mUnsanitaryBody = str;
                mAttributes = ChatMessageAttribute.None;
                mTimeStamp = string.Empty;
            }
        }


        /// <summary>
        /// A non-player line only needs a body. A player line also needs a fully parsed player and
        /// a timestamp, both of which the too-few-parts branch leaves unset.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return (mMessageType != ChatMessageType.PlayerLine) ?
                    (mBody != null) :
                    mPlayer.IsValid && (mBody != null) && (mTimeStamp != null);
            }
        }

        public ChatMessageType MessageType { get { return mMessageType; } }
        public ChatPlayerInfo Player { get { return mPlayer; } }
        public string Body { get { return mBody; } }
        public string UnsanitaryBody { get { return mUnsanitaryBody; } }

        /// <summary>
        /// Private and Announcement are bit tests on the parsed attributes. Both are false for
        /// non-player lines, whose attributes are None.
        /// </summary>
        public bool Private
        {
            get { return (mAttributes & ChatMessageAttribute.Private) != 0; }
        }

        public bool Announcement
        {
            get { return (mAttributes & ChatMessageAttribute.Announcement) != 0; }
        }

        public string TimeStamp { get { return mTimeStamp; } }

        
        //--------------------------------------------------------------------------------------------------------------
        // Private data.
        //--------------------------------------------------------------------------------------------------------------
        private const string ZERO_STR = "0";
        private const string AT_STR = "@";

        private ChatMessageType mMessageType;
        private ChatPlayerInfo mPlayer;
        private string mBody;
        private string mUnsanitaryBody;
        private ChatMessageAttribute mAttributes;
        private string mTimeStamp;
    }
}
