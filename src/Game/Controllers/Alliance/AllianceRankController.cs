/*
 * Tracks one alliance rank's level and permission bit mask from property updates passed to
 * OnAlliancePropertySet. Permissions are taken from the public or the private set, whichever
 * matches the alliance's current privacy. When the set matches, the rank also subscribes to the
 * info controller's privacy-change event, so the mask is later reloaded from the other set. Each
 * update writes the mask both as per-flag 0/1 context entries and into mPermissions, which
 * HasPermission reads.
 */
using UnityEngine;
using Lib.Engine.GameData;

using AllianceContext = Lib.Engine.GameData.Context;

namespace Game.Controllers.Alliance
{
	public class AllianceRankController : AllianceObjectController
	{
		public enum DefaultLevels
		{
			LEADER = 0,
			OFFICER = 1,
			MEMBER = 2,
		}
		
		public enum Permissions
		{
			NONE =				0x0000,
			CHANGE_RANK =		0x0001,
			INVITE =			0x0002,
			KICK =				0x0004,
			IGNORE_INVITE_REQUEST = 0x0008,
			CHANGE_NOTICES =	0x0010,
		}
		
		private int mPermissions = 0;
		private DefaultLevels mLevel = DefaultLevels.MEMBER;
		public DefaultLevels Level 	{ get { return mLevel; } }
		public bool IsLeader 		{ get { return mLevel == DefaultLevels.LEADER; } }
		

		public override void Init(AllianceController controller, string context)
		{
			base.Init(controller, context);
			// Starts every permission flag in the context at 0 before any permission property is
			// received.
			WritePermissionsContext(0);
		}

		

		public override void OnAlliancePropertySet(string name, object value)
		{
		    base.OnAlliancePropertySet (name, value);
			// if this rank is in use for public alliances
		    if (name == "permissions.public")
		    {
				AllianceInfoController infoController = Controller.FindAllianceInfo();
				if (infoController != null && infoController.AlliancePrivacy == AllianceInfoController.Privacy.PUBLIC)
				{
		        	infoController.OnPublicChanged += OnAlliancePublicChanged;
		        	WritePermissionsContext((int)value);
		        	mPermissions = (int)value;
				}
		    }
			// if this rank is in use for private alliances
		    else if (name == "permissions.private")
		    {
				AllianceInfoController infoController = Controller.FindAllianceInfo();
				if (infoController !=null && infoController.AlliancePrivacy == AllianceInfoController.Privacy.PRIVATE)
				{
		        	infoController.OnPublicChanged += OnAlliancePublicChanged;
		        	WritePermissionsContext((int)value);
		        	mPermissions = (int)value;
				}
		    }
		    else if (name == "level")
			{
				mLevel = (DefaultLevels)(int)value;
			}
		}

		private void WritePermissionsContext(int permissions)
		{
		    AllianceContext alContext = CurrentContext;
		    // Min(1, masked bit) turns a set bit into 1; for example, permissions 0x0006 gives
		    // changeRank 0, invite Min(1, 2) = 1 and kick Min(1, 4) = 1.
		    alContext["permissions.changeRank"] = System.Math.Min(1, permissions & (int)Permissions.CHANGE_RANK);
		    alContext["permissions.invite"] = System.Math.Min(1, permissions & (int)Permissions.INVITE);
		    alContext["permissions.kick"] = System.Math.Min(1, permissions & (int)Permissions.KICK);
		    alContext["permissions.ignoreInviteRequest"] = System.Math.Min(1, permissions & (int)Permissions.IGNORE_INVITE_REQUEST);
		}

		private void OnAlliancePublicChanged(bool pub)
		{
		    int permissions;
		    // Falls back to 0, meaning no permissions, when the context holds no value for the set
		    // that matches the new privacy.
		    if (!CurrentContext.TryGetValue((pub) ? "permissions.public" : "permissions.private", out permissions))
		    {
		        permissions = 0;
		    }
		    WritePermissionsContext(permissions);
			mPermissions = permissions;
		}
		
		public bool HasPermission(Permissions permissionType)
		{
			return (mPermissions & (int)permissionType) != 0;
		}
	}
}
