/*
 * Shows one equippable item that is bound to a context path, and works out both where the item may
 * be dropped and how its research stands. Init reads the item id, the category and the built flag
 * "cb" from the context. A built item, or one already in a slot, gets its list of acceptable drop
 * slot types. An unbuilt item is disabled and listens for its blueprint or its research to finish.
 * DisplayCanResearchBreadcrumb runs after each init and refresh: it reads the research build queue
 * and the prerequisites, then sets the research state, the alert sprite and the progress slider
 * path. ResearchButtonText maps that state to a localisation key.
 */
using UnityEngine;
using System.Collections.Generic;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.ShipFactory.Components
{
    public class ItemSlotTypeByContext : Item
    {

        /// <summary>
        /// Selects the alert sprite and button text. Researching means this item's research is
        /// running. ResearchBusy means it is researchable while another item occupies the lab.
        /// </summary>
        public enum ResearchState
        {
            CanResearch,
            Researching,
			ResearchBusy,
            NotResearchable
        }


		[SerializeField] private UISprite mGlowSprite;
		[SerializeField] private UISprite mAlertIcon;
        [SerializeField] private ContextPathComponent mProgressSliderPath;

        /// <summary>
        /// The second dot-separated segment of the item's context path.
        /// </summary>
        private string mId;

        private ModuleController mResearchModule;
        private ResearchState mResearchState = ResearchState.NotResearchable;
        
        /// <summary>
        /// The full context path the item was initialised with; refreshes read it again.
        /// </summary>
        private string mRawContext;
        /// <summary>
        /// Holds "/buildqueues.research_&lt;techType&gt;.building" while the item is Researching or
        /// ResearchBusy, and is empty otherwise.
        /// </summary>
        private string mResearchContext = string.Empty;

        #region Loc Strings
        private static string CAN_RESEARCH_TEXT = "[/s.dialog_modulecontextmenus_ModuleContextMenuBuildResearchAccel_research_value]";
        private static string CAN_RESEARCH_SPRITE = "ui_icons_status_alert_big";

        private static string RESEARCH_BUSY_TEXT = "[/s.mobile_research_busy]";
        private static string RESEARCH_BUSY_SPRITE = "ui_icons_status_progress_alert_big";

        private static string RESEARCHING_TEXT = "[/s.mobile_research_researching]";
        private static string RESEARCHING_SPRITE = "ui_icons_status_progress_big";

        private static string CANT_RESEARCH_TEXT = string.Empty;
        #endregion

       

        #region Properties
        public string Id
        {
            get { return mId; }
        }

        public ResearchState ItemResearchState
        {
            get { return mResearchState; }
        }

        public string ResearchContext
        {
            get { return mResearchContext; }
        }
        /// <summary>
        /// Every state except the three research states falls through to CANT_RESEARCH_TEXT.
        /// </summary>
        public string ResearchButtonText
        {
            get 
			{
                if (mResearchState == ResearchState.CanResearch)
                {
                    return CAN_RESEARCH_TEXT;
                }
                if (mResearchState == ResearchState.ResearchBusy)
                {
                    return RESEARCH_BUSY_TEXT;
                }
                if (mResearchState == ResearchState.Researching)
                {
                    return RESEARCHING_TEXT;
                }
                return CANT_RESEARCH_TEXT;
            }
        }
        private bool mIsBlueprint;
        public bool IsBlueprint { get { return mIsBlueprint; } }

        public UISprite AlertIcon
        {
            get { return mAlertIcon; }
        }
        #endregion

        #region Methods
        #region Init
        /// <summary>
        /// The glow is hidden on init, so a reused item does not start highlighted.
        /// </summary>
        public override void Init(string item, ItemScrollerManager manager, bool bItem)
        {
            base.Init(item, manager, bItem);
			
			if( mGlowSprite != null )
			{
				NGUITools.SetActive( mGlowSprite.gameObject, false );
			}
            
			InitSlotTypeByContext( item );
        }
        
		public override void Init(string item, ItemScrollerManager manager, ItemSlot fromSlot)
		{
			base.Init(item, manager, fromSlot);
            InitSlotTypeByContext(item);
		}

        /// <summary>
        /// Needs a path with at least two dot-separated segments and an id of at least three
        /// characters, or Split or Substring throws. For example, "objects.LaserMk001" gives id
        /// "LaserMk001" and category "LaserMk".
        /// </summary>
        private void InitSlotTypeByContext(string context)
        {
            mRawContext = context;
            mId = context.Split('.')[1];
            CurrentCategory = mId.Substring(0, mId.Length - 3);

            Context c = Context.Root.Get(context);
            int currentBuilt = 0;
            c.TryGetValue("cb", out currentBuilt);

            // Sitting in a slot counts as built, so equipped items always get their drop slot
            // types.
            if (currentBuilt == 1 || mSlot != null)
            {
                DetermineTabGroup(c);
            }
            else
            {
                //determine whether this thing can be researched
                string techType;
                c.TryGetValue("type", out techType);
                // Any type containing "BLU" is treated as a blueprint, and its controller is
                // looked up by the type id "BLU_" plus the type.
                if(techType.Contains("BLU"))
                {
                    mIsBlueprint = true;
                    mCurrentBlueprintControler = FindBlueprintController("BLU_"+techType);
                    if (mCurrentBlueprintControler != null)
                        mCurrentBlueprintControler.OnBlueprintComplete += OnBlueprintComplete;
                }
                else
                {
                    string researchType;
                    c.TryGetValue("techType", out researchType);
                    ModuleController ctrl =
                        Singleton<RootView>.Inst.BaseControl.GetCurrentBuildingModule("research_" + researchType);
                    string currentResearchId;
                    // A research completion handler is attached only when the lab for this
                    // techType is currently researching exactly this type.
                    if (ctrl != null &&
                        Context.Root.TryGetValue("buildqueues.research_" + researchType + ".building.researching.researchItem.type", out currentResearchId) &&
                        !string.IsNullOrEmpty(currentResearchId))
                    {
                        if (techType == currentResearchId)
                        {
                            mResearchModule = ctrl;
                            mResearchModule.OnResearchComplete += OnResearchComplete;
                        }
                    }
                }


                // Unbuilt items stay disabled until RefreshItemState finds "cb" set to 1.
                SetEnabled(false);
            }

            DisplayCanResearchBreadcrumb();
        }

        /// <summary>
        /// A finished blueprint re-reads the context, so the item can become enabled.
        /// </summary>
        private void OnBlueprintComplete(string blueprint)
        {
            RefreshItemState();
        }

        #endregion

        /// <summary>
        /// Moves the completion handler to the given lab, so at most one lab is listened to at a
        /// time.
        /// </summary>
        public void StartResearchingItem(ModuleController lab)
        {
            if (mResearchModule != null)
            {
                mResearchModule.OnResearchComplete -= OnResearchComplete;
            }
            mResearchModule = lab;
            mResearchModule.OnResearchComplete += OnResearchComplete;
        }
		
		/// <summary>
		/// Only detaches the handler; nothing in the item's state changes here.
		/// </summary>
		void OnResearchComplete(string id)
		{
            if (mResearchModule != null)
            {
                mResearchModule.OnResearchComplete -= OnResearchComplete;
            }
		}
		
        /// <summary>
        /// Same built test as InitSlotTypeByContext, but it also enables the item when built, so it
        /// can turn an item on after research or a blueprint finishes.
        /// </summary>
        public override void RefreshItemState()
        {
            Context c = Context.Root.Get(mRawContext);
            int newBuilt = 0;
            c.TryGetValue("cb", out newBuilt);
            if (newBuilt == 1 || mSlot != null)
            {
                DetermineTabGroup(c);
                SetEnabled(true);
            }
            else
            {
                SetEnabled(false);
            }
            DisplayCanResearchBreadcrumb();

        }

        private void DisplayCanResearchBreadcrumb()
        {
            // Returns early, with the state left unchanged, when the prefab lacks either the alert
            // icon or the progress slider.
            if (mAlertIcon == null || mProgressSliderPath == null)
            {
                return;
            }

            // The slider starts hidden, and only the two lab-activity branches below show it
            // again.
            NGUITools.SetActive(mProgressSliderPath.gameObject, false);

            Context c = Context.Root.Get(mRawContext);
            int currentBuilt = 0;
            c.TryGetValue("cb", out currentBuilt);

            string researchType;
            int isCurrentlyBuilt;
            string id;
            c.TryGetValue("type", out id);
            c.TryGetValue("cur", out isCurrentlyBuilt);
            if (!string.IsNullOrEmpty(id))
            {
                // The research object id is "RES_" plus the item type, so type "BLU_X" gives
                // "RES_BLU_X".
                id = StringUtil.EmptyStringBuilder.Append("RES_").Append(id).ToString();
            }
            // Overwrites the "cur" value read just above with the research object's own "cb" flag,
            // when that key exists; from here on 1 means the research for this item is done.
            Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append("objects.").Append(id).Append(".cb").ToString(), out isCurrentlyBuilt);

			c.TryGetValue("techType", out researchType);

			string currentResearchinId;


            Context.Root.TryGetValue(StringUtil.EmptyStringBuilder.Append("buildqueues.research_").Append(researchType).Append(".building.researching.type").ToString(), out currentResearchinId);
            // Lab activity is examined only when the item has a techType and that lab is
            // researching something.
            if (!string.IsNullOrEmpty(researchType) && !string.IsNullOrEmpty(currentResearchinId))
            {
				// This item's own research is running, so the slider is bound to the lab's
				// research progress.
				if( !string.IsNullOrEmpty( id ) && id == currentResearchinId )
				{
                    mResearchContext = StringUtil.EmptyStringBuilder.Append("/buildqueues.research_").Append(researchType).Append(".building").ToString();
                    mResearchState = ResearchState.Researching;
                    NGUITools.SetActive(mAlertIcon.gameObject, true);
                    mAlertIcon.spriteName = RESEARCHING_SPRITE;
                    NGUITools.SetActive(mProgressSliderPath.gameObject, true);
                    mProgressSliderPath.Path = StringUtil.EmptyStringBuilder.Append("/buildqueues.research_").Append(researchType).Append(".building.research").ToString();
                    return;
				}
				else if( currentBuilt == 0 && isCurrentlyBuilt == 1 )
				{
                    mResearchContext = StringUtil.EmptyStringBuilder.Append("/buildqueues.research_").Append(researchType).Append(".building").ToString();
                    mResearchState = ResearchState.ResearchBusy;
                    NGUITools.SetActive(mAlertIcon.gameObject, true);
                    mAlertIcon.spriteName = RESEARCH_BUSY_SPRITE;
                    NGUITools.SetActive(mProgressSliderPath.gameObject, true);
                    mProgressSliderPath.Path = StringUtil.EmptyStringBuilder.Append("/buildqueues.research_").Append(researchType).Append(".building.research").ToString();
                    return;
				}
            }

            mResearchContext = string.Empty;
            // The lab is idle and the research is done, but the item is not built, so it is
            // flagged as ready.
            if (currentBuilt == 0 && isCurrentlyBuilt == 1)
            {
                if (mAlertIcon != null)
                {
                    mResearchState = ResearchState.CanResearch;
                    mAlertIcon.spriteName = CAN_RESEARCH_SPRITE;
                    NGUITools.SetActive(mAlertIcon.gameObject, true);
                }
            }
            else
            {
                //still need to check if it prequisites are fullfilled
                if (mAlertIcon != null)
                {
                    string prerequisites;
                    string filter;
                    bool canResearch = false;
                    // "dependsOn" holds comma-separated context paths. Prerequisites whose filter
                    // contains "Blueprint" are skipped. If any other prerequisite has "cur" set to
                    // 1, canResearch becomes true and stays true.
                    if (c.TryGetValue("dependsOn", out prerequisites) && !string.IsNullOrEmpty(prerequisites))
                    {
                        string[] splitStr = prerequisites.Split(',');
                        List<string> prereqList = new List<string>(splitStr);
                        for (int i = 0; i < prereqList.Count; i++)
                        {
                            Context preC = Context.Root.Get(prereqList[i]);
                            if (preC != null)
                            {
                                preC.TryGetValue("filter", out filter);
                                int preCurrentBuilt;
                                preC.TryGetValue("cur", out preCurrentBuilt);
                                if (!filter.Contains("Blueprint"))
                                {
                                    if (preCurrentBuilt == 1)
                                    {
                                        canResearch = true;
                                    }
                                    
                                }
                                
                            }
                            
                        }
                    }
                    // Prerequisites matter only for unbuilt blueprint items; every other item in
                    // this branch becomes NotResearchable with the icon hidden.
                    if (id.Contains("BLU") && currentBuilt == 0)
                    {
                        if (canResearch)
                        {
                            mResearchState = ResearchState.CanResearch;
                            mAlertIcon.spriteName = CAN_RESEARCH_SPRITE;
                            NGUITools.SetActive(mAlertIcon.gameObject, true);
                        }
                        else
                        {
                            mResearchState = ResearchState.NotResearchable;
                            NGUITools.SetActive(mAlertIcon.gameObject, false);
                        }
                        
                    }
                    else
                    {
                        mResearchState = ResearchState.NotResearchable;
                        NGUITools.SetActive(mAlertIcon.gameObject, false);
                    }
                }
            }

            
        }

		/// <summary>
		/// Detaches from both the blueprint and the research events before the base teardown, so no
		/// event keeps calling into the destroyed item.
		/// </summary>
		protected override void OnDestroy ()
		{
            if (mCurrentBlueprintControler != null)
            {
                mCurrentBlueprintControler.OnBlueprintComplete -= OnBlueprintComplete;
            }

            if (mResearchModule != null)
            {
                mResearchModule.OnResearchComplete -= OnResearchComplete;
            }
			base.OnDestroy ();
		}

        /// <summary>
        /// The restriction is matched by substring, and the first match wins in the order AM, SP,
        /// HI, DC; "xAMxSP" yields AM only. Any other non-empty value accepts the six weapon slot
        /// types. A null or empty restriction leaves mAcceptableDropSlots unchanged.
        /// </summary>
        private void DetermineTabGroup(Context c)
        {
            List<TBarHelper.SLOT_TYPE> dropSlotTypes = new List<TBarHelper.SLOT_TYPE>();
			string equipSlotRestriction;
			c.TryGetValue("equipSlotRestriction", out equipSlotRestriction);

            if (equipSlotRestriction != string.Empty && equipSlotRestriction != null)
            {
				if( equipSlotRestriction.Contains( "AM" ) )
				{
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.AM);
				}
				else if( equipSlotRestriction.Contains( "SP" ) )
				{
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.SP);
				}
				else if( equipSlotRestriction.Contains( "HI" ) )
				{
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.HI);
				}
                else if (equipSlotRestriction.Contains("DC"))
                {
                    dropSlotTypes.Add(TBarHelper.SLOT_TYPE.DC);
                }
                else
				{
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.AR);
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.DP);
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.FL);
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.RU);
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.BW);
					dropSlotTypes.Add(TBarHelper.SLOT_TYPE.LB);
				}

                mAcceptableDropSlots = dropSlotTypes.ToArray();
            }

        }

        private List<BlueprintController> mBlueprintControllers; 
	    BlueprintController				mCurrentBlueprintControler;
        
        /// <summary>
        /// Builds the list of blueprint controllers only once, so controllers created after the
        /// first lookup are never in it.
        /// </summary>
        private void InitControllers()
        {
            // Initialize required data.
            if (mBlueprintControllers == null)
            {
                mBlueprintControllers = new List<BlueprintController>();
                foreach (BlueprintController ctrl in Singleton<RootView>.Inst.CurrentController.FindAllObjectsOf<BlueprintController>())
                {
                    mBlueprintControllers.Add(ctrl);
                }
            }
            
        }
        
        /// <summary>
        /// Linear search by TypeId; returns null when no cached controller matches.
        /// </summary>
        BlueprintController FindBlueprintController(string id)
		{
            if (mBlueprintControllers == null)
            {
                InitControllers();
            }
        
			for( int i = 0; i < mBlueprintControllers.Count; ++i )
			{
				if( mBlueprintControllers[i].TypeId == id )
				{
					return mBlueprintControllers[i];
				}
			}

			return null;
		}

        public void SetGlow(bool glowOn)
		{
			if( mGlowSprite != null )
			{
                NGUITools.SetActive(mGlowSprite.gameObject, glowOn);
			}
		}
        
        /// <summary>
        /// Returns early when the state is unchanged, so the tween does not replay; base.Select
        /// runs after the mSelected comparisons.
        /// </summary>
        public override void Select(bool select)
        {
            if (mSelected == select)
            {
                return;
            }

			if( mGlowSprite != null )
			{
				NGUITools.SetActive( mGlowSprite.gameObject, select );
			}
			
			if( mTween != null )
			{
				if( mSelected && !select )
				{
					mTween.PlayReverse();
				}
				else if( !mSelected && select )
				{
					mTween.PlayForward();
				}
			}

		    base.Select(select);
        }
		#endregion
    }
}
