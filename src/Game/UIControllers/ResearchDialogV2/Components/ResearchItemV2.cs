/*
 * Represents one research entry as a selectable switch. Init binds it to the "objects.<id>"
 * context and names the GameObject from objectorder and category. It also subscribes to the cost
 * panel's static OnResearchStarted. SetState picks the visual state. It is "inprogress" when the
 * lab is researching this item's type and "normal" when the item is done, either because "cur" is
 * 1 or because completion was forced. It is "avail" when "cb" is 1, and "locked" otherwise. While
 * registered, each lab state change reapplies that state and asks the group to recount
 * breadcrumbs.
 */
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.ResearchDialogV2.Components
{
    public sealed class ResearchItemV2 : ContextSwitch
    {
        [SerializeField]
        private ContextPathComponent mReseachingProgress;
        private TBarHelper.CATEGORY_FILTERS mTab;
        private Lib.Engine.GameData.Context mObjectContext;
        /// <summary>
        /// Set when the group reports this exact type finished, so the item shows as completed even
        /// before its "cur" value updates. SetState clears it.
        /// </summary>
        private bool mForceComplete;
        /// <summary>
        /// Set when research on this item starts. The next SetState only registers for lab events
        /// and leaves the visual state unchanged.
        /// </summary>
        private bool mForceStart;

        private global::Game.Controllers.Base.ModuleController mLabController;
        private bool mCanceled;
        private bool mRegistered;

        private bool mLabCurrentResearch;

        /// <summary>
        /// Holds the raw object id without the "objects." prefix. ResearchItemGroup compares it
        /// with the ids of completed research.
        /// </summary>
        private string mType;

        private ResearchItemGroup mRIGroup;

        private string mPrevState = string.Empty;

        public ResearchItemGroup RIGroup
        {
            set { mRIGroup = value; }
        }

        public global::Game.Controllers.Base.ModuleController Lab
        {
            set { mLabController = value; }
        }

        public string Type
        {
            get { return mType; }
        }

        public string TabName
        {
            get
            {
                return mTab.ToString();
            }
        }

        public override void Init(string contextPath, ContextPathComponent detailsPanel, string category)
        {
            mType = contextPath;
            string r = StringUtil.EmptyStringBuilder.Append("objects.").Append(contextPath).ToString();
            base.Init(r, detailsPanel, category);
            mObjectContext = Lib.Engine.GameData.Context.Root.Get(r);
            int objOrder;
            mObjectContext.TryGetValue("objectorder", out objOrder);
            // Example: objectorder 25 with category "Hull" gives "10025_Hull". For orders from 0
            // through 89999 the prefix is five digits, so comparing names as strings orders them
            // by objectorder.
            name = StringUtil.EmptyStringBuilder.Append(objOrder + 10000).Append("_").Append(category).ToString();
            ResearchCostPanelV2.OnResearchStarted += OnResearchStarted;

            // The lab must already be assigned by this point, so that an item being researched
            // right now starts as "inprogress".
            SetState(r);
        }

        public void SetFilterCategories(TBarHelper.CATEGORY_FILTERS tab)
        {
            mTab = tab;
        }

        /// <summary>
        /// Removes both subscriptions, so a destroyed item no longer reacts to lab or
        /// research-start events.
        /// </summary>
        void OnDestroy()
        {
            DeregisterControllerEvent();
            ResearchCostPanelV2.OnResearchStarted -= OnResearchStarted;
        }

        public bool IsMatch(TBarHelper.CATEGORY_FILTERS tab)
        {
            return mTab == tab;
        }

        private void SetState(string context)
        {
            if (mObjectContext == null)
            {
                mObjectContext = Lib.Engine.GameData.Context.Root.Get(context);
            }

            // Registering here can re-enter SetState through RegisterControllerEvents while this
            // flag is still true. The inner call then sees mRegistered set, clears the flag and
            // returns. As a result, no visual state changes on this path until the lab's next
            // state change.
            if (mForceStart)
            {
                if (!mRegistered)
                {
                    RegisterControllerEvents();
                }
                mForceStart = false;
                return;
            }

            // The local mType hides the field and holds the type the lab is researching. If it
            // differs from this item's type, the state falls through to the data flags below.
            if (!mCanceled && !mForceComplete && mLabController != null && mLabController.GetCurrentStateTag() == "research")
            {
                string mType;
                mLabController.CurrentContext.TryGetValue("researching.researchItem.type", out mType);
                string myType;
                mObjectContext.TryGetValue("researchItem.type", out myType);

                if (mType == myType)
                {
                    if (!mRegistered)
                    {
                        RegisterControllerEvents();
                    }
                    mSelected.SetState("inprogress");
                    mCanceled = false;
                    mForceStart = false;
                    return;
                }
            }

            if (mObjectContext != null)
            {
                int cur, val;
                mObjectContext.TryGetValue("cb", out val);
                mObjectContext.TryGetValue("cur", out cur);

                // A forced completion outranks the "cb" and "cur" values in the data.
                if (mForceComplete || cur == 1)
                {
                    mSelected.SetState("normal");
                }
                else if (val == 1)
                {
                    mSelected.SetState("avail");
                }
                else
                {
                    mSelected.SetState("locked");
                }
            }

            mCanceled = false;
            mForceComplete = false;
        }

        /// <summary>
        /// Stops listening to the lab in every case. Passing true marks this item as the one that
        /// finished. The group then recounts breadcrumbs, because this item's state may have moved
        /// into or out of the counted states.
        /// </summary>
        public void OnReseachCompleteRefreshState(bool item)
        {
            if (mRegistered)
            {
                DeregisterControllerEvent();
            }

            if (item)
            {
                mForceComplete = true;
            }

            SetState(mContextPath);
            mRIGroup.InitBreadcrumb();
        }

        /// <summary>
        /// Reacts only while the item is active, and only when the object's "type" equals the
        /// started id.
        /// </summary>
        void OnResearchStarted(string id)
        {
            if (gameObject.activeSelf)
            {
                string type;
                mObjectContext.TryGetValue("type", out type);
                if (type == id)
                {
                    mForceStart = true;
                    SetState(mContextPath);
                }
            }
        }

        public string GetState()
        {
            return mSelected.GetState();
        }

        public override void SelectSwitch(bool selected)
        {
            mSelected.Selected = selected;
        }

        /// <summary>
        /// Reapplies the state on every lab state change. The group then recounts breadcrumbs, so
        /// the tab badges follow items entering or leaving "avail" and "inprogress".
        /// </summary>
        void OnLabStateChange()
        {
            string state = mLabController.GetCurrentStateTag();
            mLabCurrentResearch = state == "research";
            mPrevState = state;

            SetState(mContextPath);
            mRIGroup.InitBreadcrumb();
        }

        /// <summary>
        /// If the lab is already researching, SetState runs once more right away, so the item can
        /// pick up its in-progress state.
        /// </summary>
        private void RegisterControllerEvents()
        {
            mRegistered = true;
            mLabController.OnContextMenuStateChange += OnLabStateChange;
            mPrevState = mLabController.GetCurrentStateTag();
            mLabCurrentResearch = mPrevState == "research";

            if (mLabCurrentResearch)
            {
                SetState(mContextPath);
            }
        }

        /// <summary>
        /// The handler is removed and the flag cleared only when the item was registered, so
        /// calling this twice is harmless.
        /// </summary>
        private void DeregisterControllerEvent()
        {
            if (mRegistered)
            {
                mLabController.OnContextMenuStateChange -= OnLabStateChange;
                mRegistered = false;
            }
        }
    }
}
