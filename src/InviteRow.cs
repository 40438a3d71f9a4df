/*
 * Row for one alliance invitation. Init seeds an info subcontext with defaults, shows the
 * new-invite marker when the invite has not been viewed, and asks the alliance manager for the
 * inviting alliance's basic info. The reply arrives through the alliance controller's events,
 * filtered by alliance id, and is written into the same subcontext, with exists set to 1 when the
 * alliance is found and 0 when it is missing. Button clicks are forwarded as events carrying this
 * row, and destroying the row clears the subcontext.
 */
using UnityEngine;
using Game.Controllers;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.GameData;

[RequireComponent(typeof(Lib.Engine.Components.ContextPathComponent))]
public class InviteRowController : MonoBehaviour
{
    [SerializeField]
    private GameObject mNewInvite;

    private Lib.Engine.Components.ContextPathComponent mPathComponent;
    private string mLastPath;
    private Lib.Engine.GameData.Context mLastContext;

    private string mInviteId;
    private string mAllianceId;
    /// <summary>
    /// Set when the alliance info arrives; null before then and after a does-not-exist reply. The
    /// tab content checks this before opening the info popup.
    /// </summary>
    private AllianceInfoBasic mInfo;

    /// <summary>
    /// Name of the child context, under the row's context, that holds the alliance info.
    /// </summary>
    private static readonly string ALLIANCE_INFO_CONTEXT = "info";

    private void Awake()
    {
        mPathComponent = GetComponent<Lib.Engine.Components.ContextPathComponent>();
        Lib.Core.Utils.DebugUtils.Assert(mPathComponent != null);
        Singleton<RootView>.Inst.AllianceControl.OnBasicAllianceInfo += OnAllianceInfo;
        Singleton<RootView>.Inst.AllianceControl.OnAllianceDoesNotExist += OnAllianceDoesNotExist;
    }

    private void OnDestroy()
    {
        CurrentContext.ClearData(ALLIANCE_INFO_CONTEXT);
        Singleton<RootView>.Inst.AllianceControl.OnBasicAllianceInfo -= OnAllianceInfo;
        Singleton<RootView>.Inst.AllianceControl.OnAllianceDoesNotExist -= OnAllianceDoesNotExist;
    }

    public string InviteId
    {
        get
        {
            return mInviteId;
        }
        set
        {
            mInviteId = value;
        }
    }

    public AllianceInfoBasic AllianceInfo
    {
        get
        {
            return mInfo;
        }
    }

    public string AllianceId
    {
        get
        {
            return mAllianceId;
        }
    }

    public Context CurrentContext
    {
        get
        {
            string p = mPathComponent.FullContextPath;
            if (mLastPath != p)
            {
                mLastContext = Context.Root.Get(p);
            }
            return mLastContext;
        }
    }

    public void Init(string inviteId, string allianceId)
    {
        // Defaults with exists set to 1 are written first, and the forced rebind refreshes the
        // bindings against this data.
        Context ac = CurrentContext.Get(ALLIANCE_INFO_CONTEXT);
        AllianceInfoBasic.WriteDefaultsToContext(ac);
        ac["exists"] = 1;
        mPathComponent.ForceFullRebind();

        // A missing viewed value counts as 0, so the new-invite marker shows.
        int vi;
        if (!CurrentContext.TryGetValue("viewed", out vi))
        {
            vi = 0;
        }
        mNewInvite.SetActive(vi == 0);
        mInviteId = inviteId;
        mAllianceId = allianceId;

        // The reply is matched by alliance id in OnAllianceInfo or OnAllianceDoesNotExist.
        Singleton<RootView>.Inst.HydraComms.SendAllianceManagerCommand(
            Assets.Game.Src.Game.Comms.Messages.AllianceMessage.AllianceClient2ManagerGetBasic(
                Singleton<Game.Config>.Inst.USER_ID,
                allianceId));
    }

    public event System.Action<InviteRowController> OnAccept;
    public event System.Action<InviteRowController> OnReject;
    public event System.Action<InviteRowController> OnInfo;

    public void OnAcceptButtonClick()
    {
        if (OnAccept != null)
        {
            OnAccept(this);
        }
    }

    public void OnRejectButtonClick()
    {
        if (OnReject != null)
        {
            OnReject(this);
        }
    }

    public void OnInfoButtonClick()
    {
        if (OnInfo != null)
        {
            OnInfo(this);
        }
    }

    /// <summary>
    /// Every row receives every reply; only a row whose alliance id matches stores it.
    /// </summary>
    private void OnAllianceInfo(string allianceId, AllianceInfoBasic info)
    {
        if (mAllianceId == allianceId)
        {
            mInfo = info;
            Context infoContext = CurrentContext.Get(ALLIANCE_INFO_CONTEXT);
            info.WriteToContext(infoContext);
            infoContext["exists"] = 1;
        }
    }

    /// <summary>
    /// Clearing mInfo makes the tab content skip the info popup for this row.
    /// </summary>
    private void OnAllianceDoesNotExist(string allianceId)
    {
        if (mAllianceId == allianceId)
        {
            mInfo = null;
            Context infoContext = CurrentContext.Get(ALLIANCE_INFO_CONTEXT);
            AllianceInfoBasic.WriteDefaultsToContext(infoContext);
            infoContext["exists"] = 0;
        }
    }
}
