/*
 * Parses a chat channel key of the form prefix_suffix into a channel type, the full key, the
 * prefix and the suffix. The constructor splits the key at its first underscore and maps the
 * prefix grp, map or aln to a channel type. A map key also needs a numeric suffix of at least 100,
 * and MetaUtils.IsSectorMap then picks Sector or Planet. A key that fails these checks leaves the
 * type None and the strings null, so IsValid reports false.
 */
using Lib.Core;
using Lib.Core.Utils;
using Game.Utils;

namespace Game.UIControllers.ChatDialog.Data
{
    public struct ChatChannelInfo
    {
        //--------------------------------------------------------------------------------------------------------------
        // Construction.
        //--------------------------------------------------------------------------------------------------------------
        public ChatChannelInfo(string str)
        {
            // A struct constructor must assign every field before it returns, and these defaults
            // are what an unrecognised key keeps.
            mChannelType = ChatChannelType.None;
            mChId = null;
            mCategory = null;
            mId = null;

            // This is the position of the first underscore. A key with no underscore (-1) or one
            // that starts with an underscore (0) skips parsing entirely. For grp_7 the prefix is
            // grp and the suffix is 7.
            int lastIndex = str.IndexOf('_');
            if ((lastIndex > 0) && (lastIndex < str.Length))
            {
                string category = str.Substring(0, lastIndex);
                switch (category)
                {
                    case "grp":
                        mChannelType = ChatChannelType.Group;
                        mChId = str;
                        mCategory = category;
                        // The suffix is everything after the first underscore, so grp_a_b gives
                        // the id a_b. An empty suffix, as in grp_, still gives a valid Group
                        // channel with an empty Id.
                        mId = str.Substring(lastIndex + 1);
                        break;

                    case "map":
                        string mapId = str.Substring(lastIndex + 1);
                        int mapIdInt;
                        // Example: map_205 parses to 205 and is accepted. map_42 or map_abc leaves
                        // the channel type None, so IsValid is false.
                        if (int.TryParse(mapId, out mapIdInt) && (mapIdInt >= 100))
                        {
                            mChId = str;
                            mCategory = category;
                            mId = str.Substring(lastIndex + 1);
                            if (MetaUtils.IsSectorMap(mapIdInt))
                            {
                                mChannelType = ChatChannelType.Sector;
                            }
                            else
                            {
                                mChannelType = ChatChannelType.Planet;
                            }
                        }
                        break;
                    case "aln":
                        mChannelType = ChatChannelType.Alliance;
                        mChId = str;
                        mCategory = category;
                        mId = str.Substring(lastIndex + 1);
                        break;
                }
            }
        }


        //--------------------------------------------------------------------------------------------------------------
        // Public interface.
        //--------------------------------------------------------------------------------------------------------------
        public bool IsValid { get { return (mChannelType != ChatChannelType.None) && !string.IsNullOrEmpty(mChId) && (mCategory != null); } }

        public ChatChannelType Channel { get { return mChannelType; } }
        public string ChId { get { return mChId; } }
        public string Category { get { return mCategory; } }
        public string Id { get { return mId; } }


        //--------------------------------------------------------------------------------------------------------------
        // Private data.
        //--------------------------------------------------------------------------------------------------------------
        private ChatChannelType mChannelType;
        private string mChId;
        private string mCategory;
        private string mId;
    }
}
