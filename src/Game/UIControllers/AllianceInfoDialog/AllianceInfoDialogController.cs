/*
 * Shows one alliance's details and lets the user accept an invite to it, join it or request an
 * invite. Either Init overload seeds the dialog's context, switches to a loading view, subscribes
 * to one AllianceControl info event and sends a request to the alliance manager. The matching
 * handler then reveals the info and writes the reply into the "info" child context. The "invited"
 * and "requested" context flags (0 or 1) drive which buttons are shown. The pending invite id
 * comes from a scan at Init and from invite events received while the dialog is alive.
 */
using UnityEngine;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Components;
using Game.UIControllers.Common;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Assets.Game.Src.Game.Comms.Messages;

namespace Game.UIControllers.AllianceInfoDialog
{
	/// <summary>
	/// Controller for our AllianceInfoDialogController dialog.
	/// </summary>
	[RequireComponent(typeof(ContextPathComponent))]
	public class AllianceInfoDialogController : DialogController 
	{
		#region Context Paths

			/// <summary>
			/// Keys under the dialog's full context path: "info" is a child context holding the
			/// alliance fields, and the other two are 0/1 flags.
			/// </summary>
			private static readonly string ALLIANCE_INFO_CONTEXT = "info";
			private static readonly string ALLIANCE_INVITED_CONTEXT = "invited";
			private static readonly string ALLIANCE_REQUESTED_CONTEXT = "requested";

		#endregion

		#region Child Component Entities

			[SerializeField]
			private GameObject mInfoContainer = null;

			[SerializeField]
			private GameObject mLoading = null;

			[SerializeField]
			private SimpleButton mJoinButton = null;

			[SerializeField]
			private SimpleButton mCloseButton = null;

		#endregion

		#region Dialog Data

            protected override void Awake()
            {
                base.Awake();

                // The static invite event is subscribed for the dialog's whole lifetime, so
                // invites that arrive while it is open still update the buttons; OnDestroy removes
                // it.
                BaseAllianceInviteController.OnNewAllianceInvite += OnNewAllianceInvite;
            }

            private void OnNewAllianceInvite(BaseAllianceInviteController invite)
            {
                // Only invites for the alliance on display count. Until Init sets mAllianceId, it
                // holds INVALID_ALLIANCE_ID.
                if (invite.AllianceId == mAllianceId)
                {
                    mInviteId = invite.Id;

                    ContextPathComponent contextPath = GetComponent<ContextPathComponent>();
                    Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get(contextPath.FullContextPath);

                    // Allows us to show/hide buttons based on whether or not there is an invite.
                    context[ALLIANCE_INVITED_CONTEXT] = (mInviteId != null) ? 1 : 0;
                    if (mInviteId != null)
                    {
                        context[ALLIANCE_REQUESTED_CONTEXT] = 0; // fixes bug being able to accept alliance invite after clicking request
                    }
                }
            }

            protected override void OnDestroy()
            {
                base.OnDestroy();
                // Both info handlers are removed, whichever Init overload ran.
                Singleton<RootView>.Inst.AllianceControl.OnFullAllianceInfo -= OnFullAllianceInfo;
                Singleton<RootView>.Inst.AllianceControl.OnExtraAllianceInfo -= OnExtraAllianceInfo;
                BaseAllianceInviteController.OnNewAllianceInvite -= OnNewAllianceInvite;
            }

			///<summary>
			/// Toggle our loading and container objects.
			///</summary>
			private void InitObjectsActive()
			{
				// Starts in the loading state. The join button stays hidden until a reply shows
				// whether the user is already in an alliance, and the close button stays usable.
				mInfoContainer.SetActive(false);
				mLoading.SetActive(true);

				mJoinButton.gameObject.SetActive(false);
				mCloseButton.gameObject.SetActive(true);
			}

			///<summary>
			/// Attempts to find an alliance invite for a specific alliance.
			///</summary>
			private string FindAllianceInvite(string allianceId)
			{
				// Linear scan of every invite controller. The first match wins, so if several
				// invites target one alliance, the first returned is used. A null result means
				// there is no invite.
				BaseAllianceInviteController[] results = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BaseAllianceInviteController>().ToArray();
				foreach (BaseAllianceInviteController invite in results)
				{
					if (invite.AllianceId == allianceId)
						return invite.Id;
				}
				return null;
			}

			/// <summary>
			/// Process the button for joining an alliance.
			/// </summary>
			public void Join()
			{
				// The order matters: a pending invite is accepted regardless of the public flag.
				// Otherwise a public alliance is joined directly, and a private one gets an invite
				// request. The dialog closes in every case, even when the alliance id is invalid
				// and nothing is sent.
				if (mInviteId != null)
				{
					Singleton<RootView>.Inst.BaseComms.AcceptAllianceInvite(mInviteId);
					if (mOnInviteAccepted != null)
						mOnInviteAccepted.Process(mInviteId);
				}
				else if (mAllianceId != BaseAllianceController.INVALID_ALLIANCE_ID)
				{
					if (mAlliancePublic)
					{
						Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseJoin(mAllianceId));
					}
					else
					{
						ContextPathComponent contextPath = GetComponent<ContextPathComponent>();
						Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get(contextPath.FullContextPath);

						// The requested flag is set and the request is recorded with
						// AllianceControl before the command is sent, so the UI reflects the
						// pending request at once.
						context[ALLIANCE_REQUESTED_CONTEXT] = 1;
						Singleton<RootView>.Inst.AllianceControl.OnRequestedInvite(mAllianceId);

						Singleton<RootView>.Inst.BaseComms.SendAllianceCommand(AllianceMessage.AllianceClient2BaseRequestInvite(mAllianceId));
					}
				}
				Close();
			}

		/// <summary>
		/// ID of the invite to join the alliance.
		/// </summary>
		private string mInviteId = null;

		///<summary>
		/// ID of the alliance.
		///</summary>
		private string mAllianceId = BaseAllianceController.INVALID_ALLIANCE_ID;

		/// <summary>
		/// Defaults to false. Until a full reply arrives through the id-only Init, Join treats the
		/// alliance as private and sends an invite request rather than a join.
		/// </summary>
		private bool mAlliancePublic = false;

		/// <summary>
		/// Invoked with the invite id after an invite is accepted; it may be null.
		/// </summary>
		private Call<string> mOnInviteAccepted = null;

		#endregion

		#region Data Messages

		/// <summary>
		/// Initialize the dialog via an alliance id.
		/// Request all mandatory information.
		/// </summary>
		public void Init(string allianceId, Call<string> onInviteAccepted)
		{
			mOnInviteAccepted = onInviteAccepted;
			// The invite is looked up before mAllianceId is assigned further down.
			mInviteId = FindAllianceInvite(allianceId);

			ContextPathComponent contextPath = GetComponent<ContextPathComponent>();
			Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get(contextPath.FullContextPath);

			Lib.Engine.GameData.Context infoContext = context.Get(ALLIANCE_INFO_CONTEXT);
			// Nothing is known yet, so defaults for every full-info field are written; the reply
			// overwrites them.
			AllianceInfoFull.WriteDefaultsToContext(infoContext);

			// Allows us to show/hide buttons based on whether or not there is an invite.
			context[ALLIANCE_INVITED_CONTEXT] = (mInviteId != null) ? 1 : 0;
			context[ALLIANCE_REQUESTED_CONTEXT] = Singleton<RootView>.Inst.AllianceControl.HasUserRequestedInvite(allianceId) ? 1 : 0;
			
			// The rebind happens after the defaults and flags are written, so bound widgets show
			// the new values rather than stale ones.
			contextPath.ForceFullRebind();

			InitObjectsActive();
			mAllianceId = allianceId;

			Singleton<RootView>.Inst.AllianceControl.OnFullAllianceInfo += OnFullAllianceInfo;
			// The request is keyed by the local user id and the alliance id; the answer comes back
			// through OnFullAllianceInfo.
			Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerGetFull(Singleton<Config>.Inst.USER_ID, allianceId));
		}

		/// <summary>
		/// Initialize the dialog via known information.
		/// Request all extra information and set other information known.
		/// </summary>
		public void Init(string allianceId, Call<string> onInviteAccepted, AllianceInfoBasic info)
		{
			mOnInviteAccepted = onInviteAccepted;
			mInviteId = FindAllianceInvite(allianceId);

			// The basic info already carries the public flag, so Join can pick join or request
			// without waiting for the reply.
			mAlliancePublic = info.mPublic;

			ContextPathComponent contextPath = GetComponent<ContextPathComponent>();
			Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get(contextPath.FullContextPath);

			Lib.Engine.GameData.Context infoContext = context.Get(ALLIANCE_INFO_CONTEXT);
			// Extra defaults are written first and the basic info is written over them. Until the
			// reply arrives, the context holds real basic fields and placeholder extras.
			AllianceInfoExtra.WriteDefaultsToContext(infoContext);
			info.WriteToContext(infoContext);

			// Allows us to show/hide buttons based on whether or not there is an invite.
			context[ALLIANCE_INVITED_CONTEXT] = (mInviteId != null) ? 1 : 0;
			context[ALLIANCE_REQUESTED_CONTEXT] = Singleton<RootView>.Inst.AllianceControl.HasUserRequestedInvite(allianceId) ? 1 : 0;

			contextPath.ForceFullRebind();

			InitObjectsActive();
			mAllianceId = allianceId;

			Singleton<RootView>.Inst.AllianceControl.OnExtraAllianceInfo += OnExtraAllianceInfo;
			Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(AllianceMessage.AllianceClient2ManagerGetExtra(Singleton<Config>.Inst.USER_ID, mAllianceId));
		}

		///<summary>
		/// Read the alliance info into the display context.
		///</summary>
		private void OnFullAllianceInfo(string allianceId, AllianceInfoFull info)
		{
			// Replies for any other alliance are ignored.
			if (mAllianceId == allianceId)
			{
				// The full reply refreshes the public flag that Join relies on.
				mAlliancePublic = info.mBasic.mPublic;

				mInfoContainer.SetActive(true);
				mLoading.SetActive(false);

				// Join is offered only to users who are not currently in an alliance.
				mJoinButton.gameObject.SetActive(!Singleton<RootView>.Inst.AllianceControl.IsInAlliance);

				ContextPathComponent contextPath = GetComponent<ContextPathComponent>();
				Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get(contextPath.FullContextPath);

				info.WriteToContext(context.Get(ALLIANCE_INFO_CONTEXT));
			}
		}
		
		///<summary>
		/// Read the alliance info into the display context.
		///</summary>
		private void OnExtraAllianceInfo(string allianceId, AllianceInfoExtra info)
		{
			// The extra reply leaves mAlliancePublic as set from the basic info in Init.
			if (mAllianceId == allianceId)
			{
				mInfoContainer.SetActive(true);
				mLoading.SetActive(false);

				mJoinButton.gameObject.SetActive(!Singleton<RootView>.Inst.AllianceControl.IsInAlliance);

				ContextPathComponent contextPath = GetComponent<ContextPathComponent>();
				Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get(contextPath.FullContextPath);

				info.WriteToContext(context.Get(ALLIANCE_INFO_CONTEXT));
			}
		}

		#endregion
	}
}
