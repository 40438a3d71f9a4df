/*
 * Stands in for a hull slot until the real slot prefab has loaded. Awake maps the slot type to a
 * prefab name and starts an asynchronous load from "UIAssets/Prefabs/HullSlots/". OnSlotLoaded
 * puts the loaded slot into the container at the placeholder's x and y, copies its widget depth
 * and slot number, names it after the type and number, and asks the container to remove this
 * placeholder. A type with no mapping loads nothing, and the placeholder stays.
 */
using UnityEngine;
using Game.UIControllers.Common.TBar;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;

namespace Game.UIControllers.ShipFactory.Components
{
    public class PlaceHolderSlot : MonoBehaviour
    {
        #region Serialized Fields

        /// <summary>
        /// Copied onto the loaded HullSlot and used, zero-padded to two digits, in the slot's
        /// script id.
        /// </summary>
        public int mSlotNumber;
        public global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE mType;

        #endregion

        #region Fields

		private string mSlotPath = "UIAssets/Prefabs/HullSlots/";
		private string mArmor = "ArmorSlot";
		private string mShield = "ShieldSlot";
		private string mSpecial = "SpecialSlot";
		private string mAR = "WeaponSlot _AR";
		private string mBW = "WeaponSlot _BW";
		private string mDP = "WeaponSlot _DP";
		private string mFL = "WeaponSlot _FL";
		private string mRU = "WeaponSlot _RU";
		private string mLB = "WeaponSlot _LB";
        private string mDC = "WeaponSlot _DC";
        private string mSC = "WeaponSlot _SC";

        /// <summary>
        /// Prefab name chosen in Awake from mType; no load starts while it is empty.
        /// </summary>
        private string mCachedPrefabID = string.Empty;

        /// <summary>
        /// Parent of the loaded slot; it must be set before the load finishes, as OnSlotLoaded uses
        /// it straight away.
        /// </summary>
        public DynamicSlotGroup mContainer;

        #endregion

        #region MonoBehaviour

        void Awake()
        {
            // AM, HI and SP map to the armour, shield and special slots, and the other types map
            // to weapon slot prefabs. For example, AR loads "UIAssets/Prefabs/HullSlots/WeaponSlot
            // _AR.prefab".
            switch (mType)
            {
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.AM:
                    mCachedPrefabID = mArmor;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.AR:
                    mCachedPrefabID = mAR;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.BW:
                    mCachedPrefabID = mBW;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.DP:
                    mCachedPrefabID = mDP;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.FL:
                    mCachedPrefabID = mFL;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.RU:
                    mCachedPrefabID = mRU;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.HI:
                    mCachedPrefabID = mShield;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.LB:
                    mCachedPrefabID = mLB;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.SP:
                    mCachedPrefabID = mSpecial;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.DC:
                    mCachedPrefabID = mDC;
                    break;
                case global::Game.UIControllers.TBar.Components.TBarHelper.SLOT_TYPE.SC:
                    mCachedPrefabID = mSC;
                    break;
                default:
                    mCachedPrefabID = string.Empty;
                    break;
			}
			
			if( !string.IsNullOrEmpty( mCachedPrefabID ) )
			{
				Singleton<DataManager>.Inst.Load( mSlotPath + mCachedPrefabID + ".prefab", OnSlotLoaded );
			}
        }

        #endregion

        #region Loading Routines

        /// <summary>
        /// Callback of the DataManager load; obj is the loaded prefab.
        /// </summary>
        void OnSlotLoaded(object obj)
        {
            GameObject go = obj as GameObject;
            DebugUtils.Assert(!(obj == null));
            GameObject child = NGUITools.AddChild(mContainer.gameObject, go);
            Vector3 pos = transform.localPosition;
            // Keeps the placeholder's x and y, but forces z to 0.
            child.transform.localPosition = new Vector3(pos.x, pos.y, 0);
            // Both the loaded prefab root and the placeholder need a UIWidget, since the depth is
            // copied from one to the other.
            child.GetComponent<UIWidget>().depth = GetComponent<UIWidget>().depth;
            HullSlot hullSlot = child.GetComponent<HullSlot>();
            if (hullSlot != null)
            {
                hullSlot.mSlotNumber = mSlotNumber;
                // The slot's stretch is tied to the container, so it sizes against the container
                // and not against the placeholder.
                hullSlot.mStretch.container = mContainer.gameObject;
            }
            // The script id is the enum name plus a two-digit number: type AR with slot 3 gives
            // "AR_03", and slot 12 gives "AR_12".
            child.SetScriptId(string.Format("{0}_{1:D2}", mType, mSlotNumber));

            // Removal comes last, after the real slot is fully set up.
            mContainer.RemovePlaceHolder(this);
        }

        #endregion
    }
}
