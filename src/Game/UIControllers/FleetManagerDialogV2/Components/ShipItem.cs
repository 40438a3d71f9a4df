/*
 * Shows one ship as an icon in the fleet manager. Init binds the item's context path to the ship
 * and subscribes to the ship's fleet-membership and disposal events. The icon colour follows the
 * enabled state: the default colour when enabled and the disabled colour when not, and a ship
 * already in a fleet starts out disabled. When the ship is disposed, the item hides itself, frees
 * its slot if it still occupies it and destroys its game object.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.FleetManagerDialogV2.Components
{
    public class ShipItemV2 : MonoBehaviour
    {

        public Lib.Engine.Components.ContextPathComponent mContextPath;
        public UISprite mIcon;
        public Color mAcceptableSlotColor;
        public Color mNegativeSlotColor;
        public Color mProcessingItemColor;
        public Color mDisabledItemColor;
        public Color mDisabledLabelColor;
        public Lib.Engine.Components.ContextAtlasAndSprite mContextIcon;
        public GameObject mHealthBar;
        public GameObject mFleetLabel;
        public Lib.Engine.Components.ContextConditionalStringComponent mFleetBind;

        private Vector3 mLastViewSpacePosition;
        private Transform mTrans;
        /// <summary>
        /// Icon colour captured in Awake. SetEnabled(true) restores it, which depends on Awake
        /// having run before Init.
        /// </summary>
        private Color mDefaultColor;
        private Color mDefaultLabelColor;

        private BaseShipController mShipController;
        private FleetSlotV2 mSlot;

        private bool mEnabled = true;

        public BaseShipController Controller
        {
            get { return mShipController; }
            set { mShipController = value; }

        }

        private string mCurrentCategory = string.Empty;
        public string CurrentCategory
        {
            get { return mCurrentCategory; }
            set { mCurrentCategory = value; }
        }

        public Transform CachedTrans
        {
            get { return mTrans; }
        }

        /// <summary>
        /// Unhooks both ship events so that a ship outliving this item does not call into it.
        /// </summary>
        void OnDestroy()
        {
            if (mShipController != null)
            {
                mShipController.OnSetInFleet -= SetEnabled;
                mShipController.OnDisposing -= HandleOnDisposing;
            }
        }
        public void Init(BaseShipController item, FleetSlotV2 fromSlot)
        {
            mShipController = item;
            mSlot = fromSlot;
            // The context path is the ship's full context string prefixed with "/".
            mContextPath.Path = "/" + item.FullContextStr;
            InitShipController(item);
        }

        /// <summary>
        /// When a slot is given, the fleet label is hidden. The category is the ship's type.name
        /// value passed through its context's Process.
        /// </summary>
        private void InitShipController(BaseShipController item)
        {
            if (mSlot != null && mFleetLabel != null)
            {
                mFleetLabel.SetActive(false);
            }

            mShipController = item;

            if (mShipController != null)
            {
                string itemType;
                mShipController.CurrentContext.TryGetValue("type.name", out itemType);
                mShipController.OnSetInFleet += SetEnabled;
                // There's no good place to remove this liste, becuase ships don't 
                // overlive their hulls... unless...
                mShipController.OnDisposing += HandleOnDisposing;
                CurrentCategory = mShipController.CurrentContext.Process(itemType);
                // Sets the starting state: a ship already in a fleet is shown disabled. After
                // that, OnSetInFleet passes its argument straight to SetEnabled.
                SetEnabled(!mShipController.IsInFleet);
            }
        }

        private void ReloadFleetId()
        {
            mFleetBind.RefreshContext();
        }
        private void HandleOnDisposing(ObjectController obj)
        {
            Dispose();
        }

        /// <summary>
        /// The slot is cleared only if it still points at this item, so a slot that already holds a
        /// different item is left alone.
        /// </summary>
        public virtual void Dispose()
        {
            gameObject.SetActive(false);
            if (mSlot != null && mSlot.Occupied == this)
            {
                mSlot.Occupied = null;
            }
            NGUITools.Destroy(gameObject);
        }

        void Awake()
        {
            mTrans = gameObject.transform;
            if (mIcon != null)
            {
                mDefaultColor = mIcon.color;
            }
        }

        public virtual void UpdateState(bool forceState)
        {
        }
        public virtual void OnSelectItemSelected()
        { }

        /// <summary>
        /// Stores the flag and recolours the icon; nothing happens visually when there is no icon.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            mEnabled = enabled;
            if (mEnabled)
            {
                SetColour(mDefaultColor);
            }
            else
            {
                SetColour(mDisabledItemColor);
            }
        }
        protected void SetColour(Color c)
        {
            if (mIcon != null)
            {
                mIcon.color = c;
            }
        }
    }

}
