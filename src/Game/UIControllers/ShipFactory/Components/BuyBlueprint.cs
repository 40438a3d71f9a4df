/*
 * Points a buy-blueprint panel's counter and button context paths at one BlueprintController and,
 * on click, buys that blueprint and raises a static event. Controllers are collected from the root
 * view's base control on Start or on the first lookup. Init then picks one by type id, and the
 * click handler acts on whichever controller Init last found.
 */
using System.Collections.Generic;

using Lib.Core.Utils;
using Lib.Core.Process;
using UnityEngine;

using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Engine.Components;
using Game.UIControllers.TBar.Components;
using Game.Controllers.Base;

namespace Game.UIControllers.ShipFactory.Components
{
    public class BuyBlueprint : MonoBehaviour
    {
        public delegate void BuyAllBlueprintPieces();

        public static event BuyAllBlueprintPieces OnBuyAllBlueprintPieces;

        #region Constant Variables
        /// <summary>
        /// This suffix is appended to a controller's context path to reach its coin cost, so
        /// context "a.b" gives "/a.b.completeCost.Coins".
        /// </summary>
        protected const string BLUEPRINT_COST_CONTEXT = ".completeCost.Coins";
        #endregion

        #region Public Variables
        public ContextPathComponent mBuyBlueprintButtonPath;
        public ContextPathComponent mCounterPath;
        #endregion
        #region Private Variables
        protected List<BlueprintController> mBlueprintControllers;
        protected BlueprintController mCurrentBlueprintController;
        #endregion

        private void Start()
        {
            InitControllers();
        }

        private void InitControllers()
        {
            // The null check makes the list a one-time cache, so controllers added after the first
            // fill are never picked up.
            if (mBlueprintControllers == null)
            {
                mBlueprintControllers = new List<BlueprintController>();
                var CntrlContainer = Singleton<RootView>.Inst.BaseControl;
                
                foreach (BlueprintController foundController in CntrlContainer.FindAllObjectsOf<BlueprintController>())
                {
                    mBlueprintControllers.Add(foundController);
                }
            }
        }
        public virtual void Init(string path, string id)
        {
            BlueprintController ctrl = FindBlueprintController(id);
            // An unknown id leaves the previous controller and both paths unchanged.
            if(ctrl != null)
            {
                mCurrentBlueprintController = ctrl;
                // Both paths share the "/" plus context prefix, and the button path adds the cost
                // suffix.
                mCounterPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(ctrl.FullContextStr).ToString();
                mBuyBlueprintButtonPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(ctrl.FullContextStr).Append(BLUEPRINT_COST_CONTEXT).ToString();
            }
           
        }
        protected BlueprintController FindBlueprintController(string id)
        {
            if (mBlueprintControllers == null)
                InitControllers();
            // This is a linear search where the first controller whose TypeId equals id wins, and
            // null is returned when none matches.
            for (int i = 0; i < mBlueprintControllers.Count; i++)
            {
                if(mBlueprintControllers[i].TypeId == id)
                {
                    return mBlueprintControllers[i];
                }
            }
            return null;
        }

        public virtual void OnBuyBlueprintPiecesClick()
        {
            // Init must have found a controller first, since this calls through
            // mCurrentBlueprintController with no check. The event fires after the purchase call,
            // and only when it has subscribers.
            mCurrentBlueprintController.BuyBlueprint();
            if(OnBuyAllBlueprintPieces != null)
            {
                OnBuyAllBlueprintPieces();
            }
        }
    }
}
