using System;
using System.Linq;


namespace Game.Controllers
{
    using Lib.Engine.GameData;
    /// <summary>
    /// Represents a single search result for an alliance
    /// </summary>
    public struct AllianceSearchResult
    {
        private static readonly char[] SPLIT_CHARACTER_COLON = new char[] {':'};   //all alliances are seperated by colon
        private static readonly char[] SPLIT_CHARACTER_PIPE = new char[] {'|'};    //all alliance fields are seperated by pipe
        private string mAllianceId;                     //The alliances game id
        private string mName;                           //The name of the alliance
        private string mTag;                            //The tag/abbreviation of the alliance
        private bool mPublic;                           //Whether the alliance is Public
        private int mMembers;                           //How many members the alliance has
        private int mMedals;                            //How many medals the alliance has
        private int mRank;                              //Allinace's rank in the world
    
        public string AllianceId { get { return mAllianceId; } }
        public int Rank { get { return mRank; } }

        /// <summary>
        /// Private, so results come only from GenerateSearchResults.
        /// </summary>
        private AllianceSearchResult(string allianceId, string name, string tag, bool pub, int members, int medals, int rank)
        {
            mAllianceId = allianceId;
            mName = name;
            mTag = tag;
            mPublic = pub;
            mMembers = members;
            mMedals = medals;
            mRank = rank;
        }

    
        /// <summary>
        /// Writes invalid search result values to the given context
        /// </summary>
        public static void WriteDefaultsToContext(Context context)
        {
            // Writes the same keys as WriteToContext, so every field of an earlier result is
            // overwritten.
            context["allianceId"] = string.Empty;
            context["name"] = string.Empty;
            context["tag"] = string.Empty;
            context["public"] = 0;
            context["members"] = 0;
            context["medals"] = 0;
            context["rank"] = 0;
            // A valid value of 0 marks "no result"; WriteToContext sets 1.
            context["valid"] = 0;
        }

        /// <summary>
        /// Generates an array of search results from the given serialized array string
        /// </summary>
        public static AllianceSearchResult[] GenerateSearchResults(string resultsArrayStr)
        {
            //we need to extract all the alliance data from the delta string
            //strip off brackets
            string payload = resultsArrayStr.Substring(1, resultsArrayStr.Length - 2);
            // Input "[]" gives an empty array here; splitting an empty payload would instead yield
            // one record with too few fields. Any input shorter than two characters throws in
            // Substring above.
            if (payload != string.Empty)
            {
                string[] results = payload.Split(SPLIT_CHARACTER_COLON);
                AllianceSearchResult[] searchResult = new AllianceSearchResult[results.Length];
                for (int i = 0; i < results.Length; i++)
                {
                    // Record format "id|name|tag|public|members|medals|rank", e.g.
                    // "12|Foo|FO|1|20|5|3" gives rank 3. Fewer than seven fields throws
                    // IndexOutOfRangeException, and a non-numeric count throws FormatException. A
                    // ':' or '|' inside a name breaks the record split.
                    string[] fields = results[i].Split(SPLIT_CHARACTER_PIPE, 7);
                    // Any public flag other than "0" counts as public.
                    searchResult[i] = new AllianceSearchResult(
                        fields[0], fields[1], fields[2], (fields[3] != "0"),
                        int.Parse(fields[4]), int.Parse(fields[5]), int.Parse(fields[6]));
                }

                return searchResult;
            }
            return new AllianceSearchResult[0];
        }

        /// <summary>
        /// Writes this search result to a context as a search result
        /// </summary>
        public void WriteToContext(Context context)
        {
            context["allianceId"] = mAllianceId;
            context["name"] = mName;
            context["tag"] = mTag;
            context["public"] = mPublic ? 1 : 0;
            context["members"] = mMembers;
            context["medals"] = mMedals;
            context["rank"] = mRank;
            context["valid"] = 1;
        }
    }
}
