/*
 * Builds the plain-text command strings for alliance features and returns each as a string. Most
 * commands are a verb followed by space-separated arguments in a fixed order. AllianceDetails is
 * the exception: it writes no verb and joins its fields with '|', so its output can travel as one
 * argument, as AllianceClient2BaseCreate takes it. Booleans are written as the single character
 * '1' or '0', and integer and long arguments are appended as numbers. Free text such as names,
 * descriptions and search strings is appended unchanged.
 */
using System.Text;
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Assets.Game.Src.Game.Comms.Messages
{
    public static class AllianceMessage
    {
        /// <summary>
        /// Separator between a verb and each argument; every builder uses it except
        /// AllianceDetails, which uses '|' throughout, and AllianceClient2BaseName, which joins
        /// name and tag with ':'.
        /// </summary>
        private const char s = ' ';

        /// <summary>
        /// Joins name, tag and the public flag with '|', then adds the description only when it is
        /// non-null, giving three or four fields. For example ("Stars", "STR", true) gives
        /// "Stars|STR|1", and adding description "hi" gives "Stars|STR|1|hi". An empty description
        /// differs from null because it still adds the separator, giving "Stars|STR|1|".
        /// </summary>
        public static string AllianceDetails(string name, string tag, bool pub, string description = null)
        {
            StringBuilder sb = StringUtil.EmptyStringBuilder
                .Append(name)
                .Append('|')
                .Append(tag)
                .Append('|')
                .Append((pub) ? '1' : '0');
            if (description != null)
            {
                // StringBuilder.Append returns the same builder, so the reassignment keeps the
                // chain on one object.
                sb = sb.Append('|')
                    .Append(description);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The verb, then the requesting player's id, then the name; for example ("p1", "Stars")
        /// gives "check_name p1 Stars". Every Client2Manager builder puts the player id directly
        /// after the verb.
        /// </summary>
        public static string AllianceClient2ManagerCheckName(string playerId, string name)
        {
            return StringUtil.EmptyStringBuilder
                .Append("check_name")
                .Append(s)
                .Append(playerId)
                .Append(s)
                .Append(name)
                .ToString();
        }

        /// <summary>
        /// Same layout as the name check, with the tag as the last field; for example ("p1", "STR")
        /// gives "check_tag p1 STR".
        /// </summary>
        public static string AllianceClient2ManagerCheckTag(string playerId, string tag)
        {
            return StringUtil.EmptyStringBuilder
                .Append("check_tag")
                .Append(s)
                .Append(playerId)
                .Append(s)
                .Append(tag)
                .ToString();
        }

        /// <summary>
        /// The three get_ builders share one layout, player id then alliance id, and differ only in
        /// the verb; for example ("p1", "a9") gives "get_basic p1 a9".
        /// </summary>
        public static string AllianceClient2ManagerGetBasic(string playerId, string allianceId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("get_basic")
                .Append(s)
                .Append(playerId)
                .Append(s)
                .Append(allianceId)
                .ToString();
        }

        public static string AllianceClient2ManagerGetFull(string playerId, string allianceId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("get_full")
                .Append(s)
                .Append(playerId)
                .Append(s)
                .Append(allianceId)
                .ToString();
        }

        public static string AllianceClient2ManagerGetExtra(string playerId, string allianceId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("get_extra")
                .Append(s)
                .Append(playerId)
                .Append(s)
                .Append(allianceId)
                .ToString();
        }


        /// <summary>
        /// The only builder without arguments: the result is the bare verb "leave", with no
        /// trailing separator.
        /// </summary>
        public static string AllianceClient2BaseLeave()
        {
            return StringUtil.EmptyStringBuilder
                .Append("leave")
                .ToString();
        }

        /// <summary>
        /// Encodes the vote as "vote 1" when kick is true and "vote 0" otherwise.
        /// </summary>
        public static string AllianceClient2BaseVoteInactiveLeader(bool kick)
        {
            return StringUtil.EmptyStringBuilder
                .Append("vote")
                .Append(s)
                .Append((kick) ? '1' : '0')
                .ToString();
        }

        /// <summary>
        /// Takes the '|'-joined string from AllianceDetails as one argument, appended without
        /// checks, so AllianceDetails("Stars", "STR", false) becomes "create Stars|STR|0".
        /// </summary>
        public static string AllianceClient2BaseCreate(string allianceDetails)
        {
            return StringUtil.EmptyStringBuilder
                .Append("create")
                .Append(s)
                .Append(allianceDetails)
                .ToString();
        }

        public static string AllianceClient2BaseJoin(string allianceId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("join")
                .Append(s)
                .Append(allianceId)
                .ToString();
        }

        /// <summary>
        /// The verb written out is "ask", followed by the alliance id, e.g. "ask a9".
        /// </summary>
        public static string AllianceClient2BaseRequestInvite(string allianceId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("ask")
                .Append(s)
                .Append(allianceId)
                .ToString();
        }

        public static string AllianceClient2BaseKick(string playerId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("kick")
                .Append(s)
                .Append(playerId)
                .ToString();
        }

        /// <summary>
        /// Writes both the target's id and display name, e.g. ("p2", "Bob") gives "invite p2 Bob".
        /// </summary>
        public static string AllianceClient2BaseInvite(string playerId, string playerName)
        {
            return StringUtil.EmptyStringBuilder
                .Append("invite")
                .Append(s)
                .Append(playerId)
                .Append(s)
                .Append(playerName)
                .ToString();
        }
        /// <summary>
        /// The verb is "leader", followed by the id of the member to promote.
        /// </summary>
        public static string AllianceClient2BaseChangeLeader(string newLeaderId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("leader")
                .Append(s)
                .Append(newLeaderId)
                .ToString();
        }

        public static string AllianceClient2BaseIgnoreRequest(string playerId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("ignore")
                .Append(s)
                .Append(playerId)
                .ToString();
        }

        /// <summary>
        /// Name and tag form a single argument joined by ':' instead of the space separator; for
        /// example ("Stars", "STR") gives "name Stars:STR".
        /// </summary>
        public static string AllianceClient2BaseName(string name, string tag)
        {
            return StringUtil.EmptyStringBuilder
                .Append("name")
                .Append(s)
                .Append(name)
                .Append(":")
                .Append(tag)
                .ToString();
        }

        /// <summary>
        /// The description is appended unchanged after "desc ", so any spaces it holds stay in the
        /// output.
        /// </summary>
        public static string AllianceClient2BaseDescription(string description)
        {
            return StringUtil.EmptyStringBuilder
                .Append("desc")
                .Append(s)
                .Append(description)
                .ToString();
        }

        /// <summary>
        /// Same '1'/'0' flag encoding as AllianceDetails, e.g. "public 1".
        /// </summary>
        public static string AllianceClient2BasePublic(bool pub)
        {
            return StringUtil.EmptyStringBuilder
                .Append("public")
                .Append(s)
                .Append((pub) ? '1' : '0')
                .ToString();
        }

        public static string AllianceClient2BaseChatAnnounce(string announcement)
        {
            return StringUtil.EmptyStringBuilder
                .Append("announce")
                .Append(s)
                .Append(announcement)
                .ToString();
        }

        /// <summary>
        /// The timestamp comes before the text, which stays the last field; for example (1000,
        /// "hello all") gives "notice 1000 hello all".
        /// </summary>
        public static string AllianceClient2BaseNotice(long prevTime, string notice)
        {
            return StringUtil.EmptyStringBuilder
                .Append("notice")
                .Append(s)
                .Append(prevTime)
                .Append(s)
                .Append(notice)
                .ToString();
        }

        /// <summary>
        /// The rank id is written as a number after the player id, e.g. ("p2", 3) gives "rank p2
        /// 3".
        /// </summary>
        public static string AllianceClient2BaseChangeRank(string playerId, int rankId)
        {
            return StringUtil.EmptyStringBuilder
                .Append("rank")
                .Append(s)
                .Append(playerId)
                .Append(s)
                .Append(rankId)
                .ToString();
        }



        /// <summary>
        /// Paged name search: index, then count, then search text; for example (0, 20, "sta") gives
        /// "find_name 0 20 sta".
        /// </summary>
        public static string AllianceClient2BaseFindByName(int index, int count, string searchStr)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_name")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .Append(s)
                .Append(searchStr)
                .ToString();
        }

        /// <summary>
        /// Same as the three-argument overload, with the member bounds added after the search text:
        /// (0, 20, "sta", 5, 30) gives "find_name 0 20 sta 5 30".
        /// </summary>
        public static string AllianceClient2BaseFindByName(int index, int count, string searchStr, int membersMin, int membersMax)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_name")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .Append(s)
                .Append(searchStr)
                .Append(s)
                .Append(membersMin)
                .Append(s)
                .Append(membersMax)
                .ToString();
        }

        /// <summary>
        /// Tag search mirrors the name search field for field; only the verb differs: (0, 20, "ST")
        /// gives "find_tag 0 20 ST".
        /// </summary>
        public static string AllianceClient2BaseFindByTag(int index, int count, string searchStr)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_tag")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .Append(s)
                .Append(searchStr)
                .ToString();
        }

        /// <summary>
        /// Adds member bounds after the text, e.g. "find_tag 0 20 ST 5 30".
        /// </summary>
        public static string AllianceClient2BaseFindByTag(int index, int count, string searchStr, int membersMin, int membersMax)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_tag")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .Append(s)
                .Append(searchStr)
                .Append(s)
                .Append(membersMin)
                .Append(s)
                .Append(membersMax)
                .ToString();
        }

        /// <summary>
        /// Planet search takes no search text, only index and count, e.g. "find_planet 0 20"; the
        /// next overload adds membersMin and membersMax, e.g. "find_planet 0 20 5 30".
        /// </summary>
        public static string AllianceClient2BaseFindByPlanet(int index, int count)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_planet")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .ToString();
        }

        public static string AllianceClient2BaseFindByPlanet(int index, int count, int membersMin, int membersMax)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_planet")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .Append(s)
                .Append(membersMin)
                .Append(s)
                .Append(membersMax)
                .ToString();
        }

        /// <summary>
        /// Same layout as the planet search under the verb "find_sector", with or without the two
        /// member bounds.
        /// </summary>
        public static string AllianceClient2BaseFindBySector(int index, int count)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_sector")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .ToString();
        }

        public static string AllianceClient2BaseFindBySector(int index, int count, int membersMin, int membersMax)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_sector")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .Append(s)
                .Append(membersMin)
                .Append(s)
                .Append(membersMax)
                .ToString();
        }

        /// <summary>
        /// Takes only a count and no index, unlike the paged "lead" command below.
        /// </summary>
        public static string AllianceClient2BaseFindLeaderBoard(int count)
        {
            return StringUtil.EmptyStringBuilder
                .Append("find_lead")
                .Append(s)
                .Append(count)
                .ToString();
        }



        /// <summary>
        /// Paged leaderboard: index, then count, so (20, 10) gives "lead 20 10".
        /// </summary>
        public static string AllianceClient2BaseLeaderBoard(int index, int count)
        {
            return StringUtil.EmptyStringBuilder
                .Append("lead")
                .Append(s)
                .Append(index)
                .Append(s)
                .Append(count)
                .ToString();
        }

        /// <summary>
        /// The long value follows the verb, e.g. 12345 gives "feed 12345".
        /// </summary>
        public static string AllianceClient2BaseRequestFeed(long earliestReceived)
        {
            return StringUtil.EmptyStringBuilder
                .Append("feed")
                .Append(s)
                .Append(earliestReceived)
                .ToString();
        }

        /// <summary>
        /// Appends the argument string unchanged after "dbg ".
        /// </summary>
        public static string AllianceClient2BaseDebug(string args)
        {
            return StringUtil.EmptyStringBuilder
                .Append("dbg")
                .Append(s)
                .Append(args)
                .ToString();
        }
    }
}
