using System.Collections.Generic;
using System.Text;

using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Process;

using Lib.Engine.Components;
using Lib.Engine.GameData;

using UnityEngine;

using Game.UIControllers.Common.TBar;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Game.Controllers.Interfaces;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.ShipFactory.Components
{
    #region Internal Defintions
    /// <summary>
    /// Item slot on a ship hull. It is identified by its type name and a two-digit slot number.
    /// </summary>
    public class HullSlot : ItemSlot
    {
        public int mSlotNumber;
 
        public UIStretch mStretch;

        private string mSlotId = string.Empty;

        private MultiStateButton mMultiStateButton;

        /// <summary>
        /// Computed on first read, so SlotId is valid even before Start. An assigned value is kept
        /// unless it is empty.
        /// </summary>
        public string SlotId
        {
            get 
            {
                if (string.IsNullOrEmpty(mSlotId))
                    CalculateSlotID();
                return mSlotId;
            }
            set { mSlotId = value; }
        }

        /// <summary>
        /// Selection lives on the child MultiStateButton. Without one, this always reads false and
        /// writes are ignored.
        /// </summary>
        public override bool Selected
        {
            get
            {
                if (mMultiStateButton != null)
                {
                    return mMultiStateButton.Selected;
                }
                return false;
            }
            set
            {
                if (mMultiStateButton != null)
                {
                    mMultiStateButton.Selected = value;
                }
            }
        }

        private void Awake()
        {
            // Looked up in Awake so Selected works before Start.
            mMultiStateButton = GetComponentInChildren<MultiStateButton>();
        }

        private void Start()
        {
            CalculateSlotID();
        }

        private void CalculateSlotID()
        {

            StringBuilder type = new StringBuilder();
            type.Append(mType.ToString());
            type.Append('_');
            // Zero-pads to two digits: slot 3 gives the type name plus "_03", and slot 12 gives
            // "_12". Slots of 100 or more get three digits.
            if (mSlotNumber >= 10)
                type.Append(mSlotNumber);
            else
            {
                type.Append(0);
                type.Append(mSlotNumber);
            }
            mSlotId = type.ToString();
        }
    }
    #endregion

    /// <summary>
    /// Hull slot group. It fills hull slots from a ship's equipment for the edit screen and for a
    /// read-only paperdoll.
    /// </summary>
    public class HullSlotGroup : DynamicSlotGroup
    {
        private static Logger log = Log.GetLoggerForClass(typeof(HullSlotGroup));

        [SerializeField]
        private UILabel mLabel;
        [SerializeField]
        private UISprite mLayoutImage;

        private BaseShipController mShipController;
		private EditHullController mEditInstanceController;
		private bool mPaperdoll;

        #region "Events"
        public delegate void EquipDenied();
        /// <summary>
        /// Static, so one subscriber hears denials from every group.
        /// </summary>
        public static event EquipDenied OnEquipItemDenied;//anyone one who wants to know when an item hasnt been equiped due to not having enough space.

        public event System.Action OnPaperdollSlotsLoadedComplete;
        #endregion

        #region Properties
        public BaseShipController ShipController
		{
			get { return mShipController; }
		}

        public UISprite LayoutImage
        {
            get { return mLayoutImage; }
        }

		public EditHullController EditInstanceController
		{
			get { return mEditInstanceController; }
			set
			{
				// The old controller is unsubscribed first so its events stop reaching this group.
				if (mEditInstanceController != null)
				{
					mEditInstanceController.OnEquipDenied -= OnSlotEquipDenied;//You can deregister to unsubscribe from an event.
					mEditInstanceController.OnNewComponentEquiped -= OnNewComponentEquiped;
				}

				mEditInstanceController = value;
				// value must not be null; it is dereferenced right away.
				mEditInstanceController.OnNewComponentEquiped += OnNewComponentEquiped;
				mEditInstanceController.OnEquipDenied += OnSlotEquipDenied;
				InitShipMass();//For the first loading we will call this function.
			}
		}

        public bool PaperDoll
        {
            get { return mPaperdoll; }
            set
            {
                mPaperdoll = value;
                // Paperdoll mode hides the mass bar and label. Setting it back to false does not
                // show them again.
                if (mPaperdoll)
                {
                    mMassBar.gameObject.SetActive(false);
                    mLabel.gameObject.SetActive(false);
                }
            }
        }
		#endregion

		#region Unity Framework Functions
        protected override void Awake()
        {
            InitPlaceholders();
            // Controller may not be set yet in Awake. OnControllerSet and Init read it again.
            mShipController = (BaseShipController)Controller;
        }

        protected override void OnControllerSet()
        {
            base.OnControllerSet();
            mShipController = (BaseShipController)Controller;
            string shipType;
            if (mLayoutImage != null && mShipController != null &&
                mShipController.CurrentContext.TryGetValue("type.type", out shipType) &&
                !string.IsNullOrEmpty(shipType))
            {
                log.Info("Attempting to load atlas for ship: ", shipType);
                // shipType.IndexOf('_') == 3 is sufficient, but just to be safe
                // we check that the 7th char is also an '_' to at least roughly
                // conform to the expected string format.
                if (shipType.IndexOf('_') == 3 && shipType.IndexOf('_', 4) == 7)
                {
                    // Lowercased so the prefab path matches regardless of the type's case.
                    string type = shipType.Substring(4, 3).ToLower();
                    string path = StringUtil.EmptyStringBuilder.Append("data/ngui/GameAtlas_" +
                        "uiatlas_hull_layout_").Append(type).Append(".prefab")
                        .ToString();
                    // Set before loading. OnShipAtlasLoad compares against it to drop a result
                    // that arrives after the ship changed.
                    mLayoutImage.spriteName = shipType;
                    Singleton<DataManager>.Inst.Load(path,
                        Call<object>.Make<string>(OnShipAtlasLoad, shipType));
                }
            }
        }

        /// <summary>
        /// Come back from load of the atlas for this ship and apply it.
        /// </summary>
        /// <param name="obj">Return data from load, should be a Unity GameObject.</param>
        /// <param name="typeName">original typeName that we requested.</param>
        private void OnShipAtlasLoad(object obj, string typeName)
        {
            // Skipped if the group is disposed or another ship was requested since.
            if (IsDisposed || mLayoutImage == null || mLayoutImage.spriteName != typeName)
                return;

            DebugUtils.Assert(obj is GameObject, "Ship atlas is not a game object.");
            UIAtlas atlas = ((GameObject)obj).GetComponent<UIAtlas>();
            DebugUtils.Assert(atlas != null, "Atlas component is null on ship atlas");
            mLayoutImage.atlas = atlas;
        }

        protected override void Start()
        {
			InitSlots();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (mEditInstanceController != null)
			{
				mEditInstanceController.OnNewComponentEquiped -= OnNewComponentEquiped;
				mEditInstanceController.OnEquipDenied -= OnSlotEquipDenied;
			}
		}
		#endregion

		#region Callbacks
		private void OnNewComponentEquiped(EquipedComponent comp)
		{
			string typeStr = (string)comp.Component.CurrentContext.GetRawValue("type");
			// Raw type values carry a two-character prefix, as in ">/" of the empty-hull marker.
			// Substring(2) strips it, and empty hull components get no item.
			if (typeStr != ">/objects.EmptyHullComponent")
			{
				SetSlotContent(mItemPrefab, mItemScroller, comp.SlotId, typeStr.Substring(2));
			}
		}

        public override void Init(ItemScrollerManager itS, int nextDepth)
		{
			// Controller may be assigned after Awake, so it is read again before base
			// initialisation.
			if (mShipController == null) mShipController = (BaseShipController)Controller;
			base.Init(itS, nextDepth);
		}

        /// <summary>
        /// Setup data needed to display the total ship mass.
        /// </summary>
        private void InitShipMass()
		{
			if (mMassBar != null)
			{
				var target_path = StringUtil.EmptyStringBuilder;
				target_path.Append("/");
				target_path.Append(mEditInstanceController.FullContextStr);

				mMassBar.Path = target_path.ToString();
			}
		}

        private void OnSlotEquipDenied(string id)
        {
            if (OnEquipItemDenied != null)
            {
                OnEquipItemDenied();
            }
        }
		#endregion

        /// <summary>
        /// Assign the HullSlots with their respective ItemPrefabs so players
        /// can tap on them for a detailed UIState.
        /// </summary>
        public override void SetSlotsContent(GameObject itemPrefab, ItemScrollerManager manager)
        {
            if (mEditInstanceController != null)
            {
                // Slots are taken from children only when there is neither a placeholder nor any
                // assigned slots.
                if (mPlaceholder == null && mSlots.Length < 1)//this says that if they haven't assigned the prefabs/placeholders of the ship, it automatically assigns itself the slots form itself.
                    mSlots = GetComponentsInChildren<ItemSlot>();//sets the slots of the hulls here using the components in child

                var equipment = mEditInstanceController.GetShipEquipment();

                foreach (var pair in equipment)
                {
                    // store this context in a temporary variable for performance.
                    Context compCtx = pair.Value.CurrentContext.Get("type");
                    // attempt to get the raw value contained within the context's value component, return a string(if it has one).
                    string contextVal;
                    compCtx.TryGetValue("type", out contextVal);
                    // The nested "type" value has no prefix, so it is compared to the bare
                    // "EmptyHullComponent".
                    if (!string.IsNullOrEmpty(contextVal) &&
                        contextVal != "EmptyHullComponent")
                    {
                        for (int i = 0; i < mSlots.Length; i++)//compares all slots on the ship if there is an existing empty hull component. Unused slot.
                        {
                            // Every slot must be a HullSlot; any other ItemSlot makes the cast
                            // throw.
                            HullSlot h = (HullSlot)mSlots[i];
                            // Equipment keys are slot IDs in the type_NN form. Occupied slots are
                            // skipped, so a repeated fill does not stack items.
                            if (h.SlotId == pair.Key && h.Occupied == null)
                            {
                                GameObject prefabInstance = NGUITools.AddChild(h.gameObject, itemPrefab);
                                ItemSlotTypeByContext slotRoot = prefabInstance.GetComponent<ItemSlotTypeByContext>();//Gets script for Item slot that is being used.
                                if (slotRoot != null)//if its got an item slot script which has to be.
                                {
                                    string typeStr =
                                    ((string)pair.Value.CurrentContext.GetRawValue("type")).Substring(2);//gets the raw value from object and starts its. i.e. components/weapons.lasergun -> lasergun
                                    slotRoot.Init(typeStr, manager, (ItemSlot)h);
                                    // The item is raised above everything in the group so it draws
                                    // over its slot.
                                    NGUITools.AdjustDepth(prefabInstance, NGUITools.CalculateNextDepth(gameObject));
                                    // The item prefab must provide AlertIcon; it is used without a
                                    // null check.
                                    NGUITools.SetActive(slotRoot.AlertIcon.gameObject, false);
                                    h.Occupied = slotRoot;
                                }
                            }
                        }

                    }
                }
            }
        }

		public override void SetSlotContent(GameObject itemPrefab, ItemScrollerManager manager, string slot, string item)
		{
			if (mEditInstanceController != null)
			{
				if (mSlots.Length < 1)
					mSlots = GetComponentsInChildren<ItemSlot>();

				HullSlot h = null; 

                for (int i = 0; i < mSlots.Length; i++)
				{
					// No break: if several slots share an ID, the last one wins.
					if (((HullSlot)mSlots[i]).SlotId == slot)
                    {
						h = (HullSlot)mSlots[i];
                    }
				}

				// An occupied slot keeps its content; it is never replaced here.
				if (h != null && h.Occupied == null)
				{
					GameObject prefabInstance = NGUITools.AddChild(h.gameObject, itemPrefab);
					ItemSlotTypeByContext slotRoot = prefabInstance.GetComponent<ItemSlotTypeByContext>();

					if (slotRoot != null)
					{
						slotRoot.Init(item, manager, (ItemSlot)h);

						NGUITools.AdjustDepth(prefabInstance, NGUITools.CalculateNextDepth(gameObject));
						NGUITools.SetActive(slotRoot.AlertIcon.gameObject, false);

                        h.Occupied = slotRoot;
					}
				}
			}
		}
        /// <summary>
        /// Enables or disables the mSlots Array boolean value for letting the tab manager know if this
        /// group is available to selected by the player.
        /// </summary>
        /// <param name="enable">if true, this group can be selected, othwise false.</param>
        public override void EnableSlots(bool enable)
        {
            
            // A paperdoll toggles each slot directly instead of using the base behaviour.
            if(mPaperdoll == false)
                base.EnableSlots(enable);
            else
            {
                for(int i = 0; i < mSlots.Length; i++)
                {
                    mSlots[i].EnableSlot(enable);
                }
            }
           
        }

        /// <summary>
        /// Initializes the paper doll's hull group's slots and attaches the available ship's slot group to both a controller to access equipment
        /// _and_ the actual itemprefabs/slots for players to select.
        /// </summary>
        /// <param name="b">Controller to access hull data from. (ship)</param>
        /// <param name="itemprefab">GameObject for the item that will eventually fill the mSlots array.</param>
        public void InitPaperDollSlots(BaseShipController b, GameObject itemprefab)
        {
            if (mPlaceholder == null || mSlots.Length < 1)
            {
                // Only HullSlot children are used, each placed one above this object's widget
                // depth. This object needs a UIWidget.
                mSlots = GetComponentsInChildren<HullSlot>();
                int depth = GetComponent<UIWidget>().depth;
                for (int i = 0; i < mSlots.Length; i++)
                {
                    NGUITools.AdjustDepth(mSlots[i].gameObject, depth + 1);
                }
            }
            // Paperdoll slots start disabled so the player cannot select them.
            EnableSlots(false);
            // SetPaperDollsSlotsContent falls back to Controller only when mShipController is
            // still unset.
            Controller = b;
            SetPaperDollsSlotsContent(itemprefab);
        }

        /// <summary>
        /// Assigns the hull group's slots with their respective itemprefabs/itemslot occupant for the paperdoll.
        /// </summary>
        /// <param name="itemPrefab">GameObject for the item that will eventually fill the mSlots array.</param>
        public void SetPaperDollsSlotsContent(GameObject itemPrefab)
        {
            if (mShipController == null)
                mShipController = (BaseShipController)Controller;

            if(mSlots == null || mSlots.Length == 0)
                InitSlots();

            if (mShipController != null)
            {
                if (mPlaceholder == null && mSlots.Length < 1) 
                    mSlots = GetComponentsInChildren<ItemSlot>();

                Dictionary<string, IComponentController> equipment = mShipController.GetShipEquipment();
                foreach (var pair in equipment)
                {
                    // store this context in a temporary variable for performance.
                    Context compCtx = pair.Value.CurrentContext.Get("type");
                    // attempt to get the raw value contained within the context's value component, return a string(if it has one).
                    string contextVal;
                    // Entries without a nested type value are skipped here.
                    if (compCtx.TryGetValue("type", out contextVal) && 
                            !string.IsNullOrEmpty(contextVal) &&
                            contextVal != "EmptyHullComponent")
                    {
                        for (int i = 0; i < mSlots.Length; i++)//compares all slots on the ship if there is an existing empty hull component. Unused slot.
                        {
                            HullSlot h = (HullSlot)mSlots[i];
                            if (h.SlotId == pair.Key && h.Occupied == null)
                            {
                                GameObject prefabInstance = NGUITools.AddChild(h.gameObject, itemPrefab);
                                ItemSlotTypeByContext slotRoot = prefabInstance.GetComponent<ItemSlotTypeByContext>();//Gets script for Item slot that is being used.
                                if (slotRoot != null)//if its got an item slot script which has to be.
                                {
                                    string typeStr =
                                    ((string)pair.Value.CurrentContext.GetRawValue("type")).Substring(2);//gets the raw value from object and starts its. i.e. components/weapons.lasergun -> lasergun
                                    // No scroller manager: paperdoll items are not linked to any
                                    // item scroller.
                                    slotRoot.Init(typeStr, null, (ItemSlot)h);
                                    NGUITools.AdjustDepth(prefabInstance, NGUITools.CalculateNextDepth(gameObject));
                                    NGUITools.SetActive(slotRoot.AlertIcon.gameObject, false);
                                    h.Occupied = slotRoot;
                                }
                            }
                        }
                    }
                }
            }
            // Raised even when there is no ship controller and nothing was filled.
            if (OnPaperdollSlotsLoadedComplete != null)
                OnPaperdollSlotsLoadedComplete();
        }
    }
}
