using System;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Alliance
{
	// A member of the player's alliance. The alliance service sets its properties: playerId, rank (the id
	// of an AllianceRankController), medals, level, active (0 once the member has been inactive too long),
	// vote (the member's vote on an inactive leader, -1 before voting) and lastFeedRead (the time of the
	// last feed event the member has seen). It keeps the alliance's totals up to date and writes the
	// flags the roster rows show (ui.*), which depend on the rank of the player looking at them.
	public class AllianceMemberController : AllianceObjectController, IComparable<AllianceMemberController>
	{
		public delegate void RefreshContext();

		private const string PROPERTY_PLAYER_ID = "playerId";
		private const string PROPERTY_RANK = "rank";
		private const string PROPERTY_MEDALS = "medals";
		private const string PROPERTY_LEVEL = "level";
		private const string PROPERTY_ACTIVE = "active";
		private const string PROPERTY_VOTE = "vote";
		private const string PROPERTY_LAST_FEED_READ = "lastFeedRead";

		private const string CONTEXT_RANK_LINK = "rankLink";
		private const string CONTEXT_PLAYER_LINK = "player";

		private string mPlayerId = string.Empty;
		private string mRankId;
		private int mMedals;
		private int mLevel;
		private bool mActive = true;
		private long mLastFeedReadTime;

		// this member's rank changed
		public event Action OnRankChanged;

		// set by the roster row showing this member; called when the member's flags are rewritten
		public RefreshContext RefreshGameObject { get; set; }

		public string PlayerId
		{
			get { return mPlayerId; }
		}

		public int Medals
		{
			get { return mMedals; }
		}

		public int Level
		{
			get { return mLevel; }
		}

		public bool IsActiveMember
		{
			get { return mActive; }
		}

		public long LastFeedReadTime
		{
			get { return mLastFeedReadTime; }
		}

		// a member whose rank object is not (yet) known counts as a plain member
		public AllianceRankController.DefaultLevels Rank
		{
			get
			{
				AllianceRankController rank = FindRank();
				return rank != null ? rank.Level : AllianceRankController.DefaultLevels.MEMBER;
			}
		}

		public bool IsLeader
		{
			get { return Rank == AllianceRankController.DefaultLevels.LEADER; }
		}

		private bool IsUser
		{
			get { return mPlayerId == Config.Inst.USER_ID; }
		}

		public AllianceRankController FindRank()
		{
			if (Controller == null || mRankId == null)
			{
				return null;
			}
			return Controller.FindObj<AllianceRankController>(mRankId);
		}

		public override void OnAlliancePropertySet(string name, object value)
		{
			base.OnAlliancePropertySet(name, value);
			switch (name)
			{
			case PROPERTY_PLAYER_ID:
				mPlayerId = value != null ? value.ToString() : string.Empty;
				if (IsUser)
				{
					WritePlayerLink();
					Controller.RefreshMembersUIContext();
				}
				else
				{
					createUIContext();
				}
				break;

			case PROPERTY_RANK:
				mRankId = value != null ? value.ToString() : null;
				// a redirection is only made by a new key: an existing one would keep the path with its ">/"
				CurrentContext.ClearData(CONTEXT_RANK_LINK);
				CurrentContext[CONTEXT_RANK_LINK] = StringUtil.EmptyStringBuilder.Append(">/").Append(AllianceController.INSTANCE_CONTEXT_PATH)
					.Append('.').Append(mRankId).ToString();
				Controller.UpdateRanks();
				if (IsUser)
				{
					// the player's own permissions changed: every row's flags depend on them
					Controller.RefreshMembersUIContext();
				}
				else
				{
					createUIContext();
				}
				if (OnRankChanged != null)
				{
					OnRankChanged();
				}
				break;

			case PROPERTY_MEDALS:
				mMedals = ToInt(value);
				Controller.RecalculateTopPlayer();
				break;

			case PROPERTY_LEVEL:
				mLevel = ToInt(value);
				Controller.UpdateAverageLevelContext();
				break;

			case PROPERTY_ACTIVE:
				mActive = ToInt(value) != 0;
				if (!mActive && IsLeader)
				{
					Controller.OnLeaderInactive(this);
				}
				Controller.RefreshMembersUIContext();
				break;

			case PROPERTY_VOTE:
				if (IsUser)
				{
					Controller.RefreshMembersUIContext();
				}
				break;

			case PROPERTY_LAST_FEED_READ:
				mLastFeedReadTime = ToLong(value);
				break;
			}
		}

		// rewrites the flags of this member's row as seen by the player: which of kick, promote, demote,
		// step down, vote and leave apply
		public void createUIContext()
		{
			Context context = CurrentContext;
			if (context == null || Controller == null)
			{
				return;
			}

			bool isUser = IsUser;
			AllianceRankController.DefaultLevels rank = Rank;

			AllianceRankController userRank = null;
			int userVote = 0;
			AllianceMemberController user = Controller.FindUserMember();
			if (user != null)
			{
				userRank = user.FindRank();
				if (user.CurrentContext == null || !user.CurrentContext.TryGetValue(PROPERTY_VOTE, out userVote))
				{
					userVote = 0;
				}
			}

			// a lower level is a higher rank (the leader is 0)
			bool outranked = userRank != null && userRank.Level < rank;

			context["ui.isUser"] = isUser ? 1 : 0;
			context["ui.canKick"] = (!isUser && outranked && userRank.HasPermission(AllianceRankController.Permissions.KICK)) ? 1 : 0;
			context["ui.canPromote"] = (!isUser && outranked && rank == AllianceRankController.DefaultLevels.MEMBER
				&& userRank.HasPermission(AllianceRankController.Permissions.CHANGE_RANK)) ? 1 : 0;
			context["ui.canDemote"] = (!isUser && outranked && rank == AllianceRankController.DefaultLevels.OFFICER
				&& userRank.HasPermission(AllianceRankController.Permissions.CHANGE_RANK)) ? 1 : 0;
			context["ui.canStepDown"] = (isUser && rank == AllianceRankController.DefaultLevels.LEADER) ? 1 : 0;
			context["ui.canVote"] = (!isUser && rank == AllianceRankController.DefaultLevels.LEADER && !mActive && userVote == -1) ? 1 : 0;
			context["ui.canLeave"] = (isUser && rank != AllianceRankController.DefaultLevels.LEADER) ? 1 : 0;

			if (RefreshGameObject != null)
			{
				RefreshGameObject();
			}
		}

		// the roster's order: by rank (leader first), then most medals, then player id
		public int CompareTo(AllianceMemberController other)
		{
			if (other == null)
			{
				return -1;
			}
			int byRank = ((int)Rank).CompareTo((int)other.Rank);
			if (byRank != 0)
			{
				return byRank;
			}
			int byMedals = other.mMedals.CompareTo(mMedals);
			if (byMedals != 0)
			{
				return byMedals;
			}
			return string.CompareOrdinal(mPlayerId, other.mPlayerId);
		}

		public override void Dispose()
		{
			if (IsUser && FullContextStr != null)
			{
				Context.Root.ClearData(PlayerLinkPath());
			}
			OnRankChanged = null;
			RefreshGameObject = null;
			base.Dispose();
		}

		// instances.alliance.player links to the player's own member, so the base's alliance data
		// (instances.base.BaseAlliance.current.player...) reaches the player's rank
		private void WritePlayerLink()
		{
			Context.Root.ClearData(PlayerLinkPath());
			Context.Root[PlayerLinkPath()] = StringUtil.EmptyStringBuilder.Append(">/").Append(FullContextStr).ToString();
		}

		private static string PlayerLinkPath()
		{
			return StringUtil.EmptyStringBuilder.Append(AllianceController.INSTANCE_CONTEXT_PATH).Append('.').Append(CONTEXT_PLAYER_LINK).ToString();
		}
	}
}
