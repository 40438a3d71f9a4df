/*
 * Shows stats and build status for the hull at PathComponent's context and reports when the player
 * picks that hull. Any path change, bind update, research start or completion, or completion of
 * the watched blueprint reruns OnContextPathChanged. That method reloads stats from "<path>.type",
 * hides every section, then shows the build container, a prerequisite list, a single research item
 * or a blueprint purchase item. It then re-points its completion listener at blueprint BLU_<type>.
 * OnSelectShipPressed disables the build button and raises OnSelectShip; Reset re-enables the
 * button once the owner has finished.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Components;
using Game.Controllers.Base;
using Game.Entity;
using Lib.Engine.GameData;
using Game.UIControllers.Common;
using Game.UIControllers.ShipFactory.Components;
using System;


public class SFHullSelectorStatsPanel : MonoBehaviour
{
    /// <summary>
    /// Raised by OnSelectShipPressed after the build button is disabled.
    /// </summary>
    public event Action OnSelectShip;
    /// <summary>
    /// Raised after the panel has refreshed for a completed blueprint.
    /// </summary>
    public event Action OnBlueprintCompleted;


    [SerializeField]
    private StatsList StatsList;

    [SerializeField]
    private ContextPathComponent PathComponent;

    [SerializeField]
    private GameObject mCanBuildContainer = null;

    [SerializeField]
    private GameObject mPreReqs = null;

    [SerializeField]
    private ResearchItem mResearch = null;

    [SerializeField]
    private BuyBlueprint mBlueprint = null;

    [SerializeField]
    private GameObject mPrereqItemPrefab = null;

    [SerializeField]
    private GameObject mPrereqBlueprintItemPrefab = null;

    [SerializeField]
    private UIGrid mPreReqGrid = null;

    [SerializeField]
    private ContextBindDispatchComponent mBindDispatchComp;

    /// <summary>
    /// One-shot flag set by research and blueprint events; it suppresses the prerequisite display
    /// for the next refresh and is cleared at the end of InitPanelVisuals.
    /// </summary>
    private bool mForceRefresh = false;

    /// <summary>
    /// Kept between refreshes so its completion handler can be removed before another controller is
    /// watched.
    /// </summary>
    private BlueprintController mCurBlueprintController = null;

    private List<PrerequisiteItem> mPreReqList = new List<PrerequisiteItem>();

    /// <summary>
    /// Computed once on the first added prerequisite, then shared by every later item.
    /// </summary>
    private int mNextDepth = -1;

    [SerializeField]
    private Game.UIControllers.Common.MultiStateButton.MultiStateButton mBuildButton = null;

    /// <summary>
    /// Decides which single prerequisite widget DisplayPreReqs shows when the full list is not
    /// used.
    /// </summary>
    private enum PREREQ_TYPE
    {
        None,
        Blueprint,
        Research,
        Module,
        _LastDoNotUse
    }
    
    void Awake()
    {
        PathComponent.OnContextChanged += OnContextPathChanged;
        mBindDispatchComp.OnBindUpdate += OnBindUpdate;

        // These are static events, so this panel reacts to any ResearchItem; they are removed in
        // OnDestroy.
        ResearchItem.OnResearchStarted += ResearchStarted;
        ResearchItem.OnResearchComplete += OnResComplete;
    }

    private void ResearchStarted()
    {
        mForceRefresh = true;
        OnContextPathChanged();
    }

    public void OnResComplete()
    {
        mForceRefresh = true;
        OnContextPathChanged();
    }

    public void OnBlueprintComplete(string type)
    {
        mForceRefresh = true;
        OnContextPathChanged();

        if (OnBlueprintCompleted != null)
        {
            OnBlueprintCompleted();
        }
    }
    
    void OnDestroy()
    {
        PathComponent.OnContextChanged -= OnContextPathChanged;
        mBindDispatchComp.OnBindUpdate -= OnBindUpdate;

        ResearchItem.OnResearchStarted -= ResearchStarted;
        ResearchItem.OnResearchComplete -= OnResComplete;

        DeregisterBlueprintControllerEvent();
    }

    void OnBindUpdate(Context context)
    {
        OnContextPathChanged();
    }

    void OnContextPathChanged()
    {
        // For a path "objects.X" both the context and the stats list use "objects.X.type".
        Context context = Context.Root.Get(PathComponent.FullContextPath + ".type");
        StatsList.InitStatsList(PathComponent.FullContextPath + ".type");

        // All four sections are hidden first, so only those chosen in InitPanelVisuals or
        // DisplayPreReqs are visible afterwards.
        mCanBuildContainer.SetActive(false);
        mPreReqs.SetActive(false);
        mResearch.gameObject.SetActive(false);
        mBlueprint.gameObject.SetActive(false);
        InitPanelVisuals(context);

        // Removing before adding keeps at most one handler attached per refresh.
        DeregisterBlueprintControllerEvent();
        RegisterBlueprintControllerEvent(context);
    }

    private void RegisterBlueprintControllerEvent(Context context)
    {
        string name;
        if (context.TryGetValue("type", out name) && !string.IsNullOrEmpty(name))
        {
            // Looks up BLU_<type>; when type is missing or empty, the previous controller is kept
            // and subscribed again.
            mCurBlueprintController = Singleton<RootView>.Inst.BaseControl.GetBlueprint(StringUtil.EmptyStringBuilder.Append("BLU_").Append(name).ToString());
        }

        if (mCurBlueprintController != null)
        {
           mCurBlueprintController.OnBlueprintComplete += OnBlueprintComplete;
        }
    }

    private void DeregisterBlueprintControllerEvent()
    {
        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete -= OnBlueprintComplete;
        }
    }

    /// <summary>
    /// A cb of 1 or the forced flag hides the prerequisites; otherwise both dependsOn and type must
    /// be non-empty for them to be shown.
    /// </summary>
    private void InitPanelVisuals(Context context)
    {
        int canBuild = 0;
        context.TryGetValue("cb", out canBuild);
        if (canBuild == 1 || mForceRefresh)
        {
            mPreReqs.SetActive(false);
        }
        else
        {
            string dependsOn;
            string name;
            if (context.TryGetValue("dependsOn", out dependsOn) && !string.IsNullOrEmpty(dependsOn) &&
                context.TryGetValue("type", out name) && !string.IsNullOrEmpty(name))
            {
                DisplayPreReqs(dependsOn, name);
            }
        }

        if (canBuild == 1)
        {
            mCanBuildContainer.SetActive(true);
        }

        mForceRefresh = false;
    }

    /// <summary>
    /// Walks the comma-separated prerequisites, which may grow during the loop, and collects rows
    /// for a full list. Any module with cur below 1, or a non-buyable technology that has its own
    /// dependencies, collapses the view into that list; otherwise a single research or blueprint
    /// item is chosen.
    /// </summary>
    private void DisplayPreReqs(string pReques, string typeName)
    {
        string[] pSplit = pReques.Split(',');
        List<string> pReqList = new List<string>(pSplit);

        bool isCollapsed = false;
        bool foundResearch = false;
        List<string> contexts = new List<string>();
        List<string> detailsContext = new List<string>();
        PREREQ_TYPE prereqType = PREREQ_TYPE.None;
        string prereqResearch = string.Empty;
        string HullType = string.Empty;
        for (int i = 0; i < pReqList.Count; ++i)
        {
            Context c = Context.Root.Get(pReqList[i]);
            if (c != null)
            {
                string filter;
                c.TryGetValue("filter", out filter);
                if (filter.Contains("Blueprint"))
                {
                    int numPieces;
                    int currPiecesFound;
                    // The blueprint is found by the hull's own type, not by the entry, and its
                    // live pieces are preferred over the entry's values.
                    BlueprintController bpc = Singleton<RootView>.Inst.BaseControl.GetBlueprint(StringUtil.EmptyStringBuilder.Append("BLU_").Append(typeName).ToString());
                    if (bpc != null)
                    {
                        c = bpc.CurrentContext;
                        c.TryGetValue("type.pieces", out numPieces);
                        c.TryGetValue("curPieces", out currPiecesFound);
                        c.TryGetValue("type.type", out HullType);
                    }
                    else
                    {
                        c.TryGetValue("pieces", out numPieces);
                        c.TryGetValue("cur", out currPiecesFound);
                        c.TryGetValue("type", out HullType);
                    }
                    
                    // With 5 pieces and 3 found, the blueprint becomes the chosen prerequisite,
                    // overriding any research chosen earlier.
                    if (currPiecesFound < numPieces)
                    {
                        prereqType = PREREQ_TYPE.Blueprint;
                        prereqResearch = "/" + pReqList[i];
                    }
                    // Blueprint rows always join the list, using the live controller's context
                    // when one exists.
                    contexts.Add("/" + (bpc != null ? bpc.FullContextStr : pReqList[i]));
                    detailsContext.Add("completedItem");
                }
                else if (filter.Contains("Technology"))
                {
                    int canBuy = 0;
                    c.TryGetValue("cb", out canBuy);
                    // Research is chosen only while nothing is chosen yet and the technology can
                    // be bought; such a row is also added to the list.
                    if (prereqType == PREREQ_TYPE.None && canBuy == 1)
                    {
                        prereqType = PREREQ_TYPE.Research;
                        prereqResearch = "/" + pReqList[i];
                        detailsContext.Add("researchItem");
                        contexts.Add("/" + pReqList[i]);
                    }
                    else if (!foundResearch)
                    {
                        string dependsOn;
                        if (c.TryGetValue("dependsOn", out dependsOn) && !string.IsNullOrEmpty(dependsOn))
                        {
                            string[] pResSplit = dependsOn.Split(',');
                            for (int j = 0; j < pResSplit.Length; ++j)
                            {
                                // Only the first non-buyable technology is expanded; e.g.
                                // dependsOn "M1,T0" appends M1 and T0 and forces the full list.
                                pReqList.Add(pResSplit[j]);
                            }
                            isCollapsed = true;
                        }

                        foundResearch = true;
                    }
                    else
                    {
                        detailsContext.Add("researchItem");
                        contexts.Add("/" + pReqList[i]);
                    }
                }
                else
                {
                    int cur;
                    c.TryGetValue("cur", out cur);
                    // A module not yet built (cur below 1) forces the full list.
                    if (!isCollapsed && cur < 1)
                    {
                        isCollapsed = true;
                    }
                    contexts.Add("/" + pReqList[i]);
                    detailsContext.Add(string.Empty);
                }                
            }
        }

        // The full list takes priority over the single research or blueprint item.
        if (isCollapsed)
        {
            ClearPreReqsList();
            for (int i = 0; i < contexts.Count; ++i)
            {
                AddPreRequisite(contexts[i], detailsContext[i]);
            }
            mPreReqs.SetActive(true);
        }
        else if (prereqType != PREREQ_TYPE.None && !string.IsNullOrEmpty(prereqResearch))
        {
            if (prereqType == PREREQ_TYPE.Research)
            {
                mResearch.Init(prereqResearch);
                mResearch.gameObject.SetActive(true);
            }
            else//blueprint
            {
                mBlueprint.Init(prereqResearch, HullType);
                mBlueprint.gameObject.SetActive(true);
            }
        }

        // Repositions the grid's children after items may have been added or removed.
        mPreReqGrid.UpdateNow();
    }

    private void ClearPreReqsList()
    {
        if (mPreReqList.Count > 0)
        {
            // Iterates backwards so removing from mPreReqList does not skip items; each item's
            // GameObject is destroyed too.
            for (int i = mPreReqList.Count - 1; i >= 0; --i)
            {
                PrerequisiteItem item = mPreReqList[i];
                mPreReqList.Remove(item);

                NGUITools.Destroy(item.gameObject);
            }
        }
    }

    private void AddPreRequisite(string context, string detailsContext)
    {
        GameObject pItem;
        // "completedItem" rows use the blueprint prefab and receive their own context as the
        // second Init argument.
        if (detailsContext == "completedItem")
        {
            pItem = mPrereqBlueprintItemPrefab;
            detailsContext = context; //might as well use this for another purpose too.
        }
        else
        {
            pItem = mPrereqItemPrefab;
        }

        if (mNextDepth == -1)
        {
            // Every item is placed at the same depth, computed once from this panel.
            mNextDepth = NGUITools.CalculateNextDepth(gameObject);
        }

        GameObject preReqItem = NGUITools.AddChild(mPreReqGrid.gameObject, pItem);
        NGUITools.AdjustDepth(preReqItem, mNextDepth);
        PrerequisiteItem pi = preReqItem.GetComponent<PrerequisiteItem>();
        if (pi != null)
        {
            pi.Init(context, detailsContext);
            if (mPreReqList == null)
            {
                mPreReqList = new List<PrerequisiteItem>();
            }

            mPreReqList.Add(pi);
        }
    }

    public void Reset()
    {
        // Re-enables the build button that OnSelectShipPressed disabled.
        if (mBuildButton != null)
        {
            mBuildButton.ButtonEnabled = true;
        }
    }

    public void OnSelectShipPressed()
    {
        if (mBuildButton != null)
        {
            // Disabled so the hull cannot be chosen again until Reset is called.
            mBuildButton.ButtonEnabled = false;
        }
        if (OnSelectShip != null)
        {
            OnSelectShip();
        }
    }
}
