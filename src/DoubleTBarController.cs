/*
 * Drives a two-level toolbar of tabs, category buttons and item lists, plus a slot group and a
 * details panel. Awake subscribes to static Category, Item and ItemSlot events. Init must run
 * before CreateItems or any category call, because it creates the category dictionary and hooks
 * the slot manager's OnSlotGroupSet. CreateItems groups item definitions from the data context
 * into GenericCategory entries, one per id stem, and registers a tab for each category's group.
 * Selecting a tab or category spawns that category's items in the item scroller. Item, slot and
 * category clicks come back through handlers that keep mCurrentSelectedItem, the highlighted slot
 * and the details panel context in step.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Process;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common;
using Game.UIControllers.Common.Tab;
using Game.UIControllers.Common.TBar;
using Game.UIControllers.TBar.Components;


/// <summary>
/// Controller for the double Tbar family, typically attached to 4 prefabs - 2 tbar, 1 slot group manager, 1 item details panel
/// </summary>
public class DoubleTBarController : MonoBehaviour
{
    [SerializeField]
    private GameObject mItemPrefab;
    [SerializeField]
    private GameObject mCategoryPrefab;

    [SerializeField]
    private CategoryScrollerManager mCategoryScroller;
    [SerializeField]
    private ItemScrollerManager mItemScroller;

    [SerializeField]
    private GameObject mSlotGroupContainer;
	/// <summary>
	/// this is null outside of the test sceneworks
	/// </summary>
	[SerializeField]
	private GameObject mCentrePoint;	
	[SerializeField]
    private DetailsPanel mDetailsPanelContext;
    [SerializeField]
    private TabGroupManager mDetailsPanelTabManager;
    [SerializeField]
    private ModifiableStatsList mStatsList;
    [SerializeField]
    private Lib.Engine.Components.ContextPathComponent mStatsListPath;


    [SerializeField]
    private GameObject mTabPrefab;
    [SerializeField]
    private TabManager mTabManager;
	
	/// <summary>
	/// Manages the data of the slots that contain the items
	/// </summary>
	[SerializeField]
	private SimpleSlotGroupManager mSlotGroupManager;

    [SerializeField]
    private UILabel mTabCategoryLabel;
    [SerializeField]
    private UISprite mTabCategoryIcon;



    /// <summary>
    /// Maps a category key (an item id minus its last three characters) to its category. It stays
    /// null until Init runs; HasCategory tolerates that, but AddCategory and
    /// AddItemContextToCategory dereference it directly.
    /// </summary>
    private Dictionary<string, GenericCategory> mCategories;
    
    /// <summary>
    /// Used as the selectDefault flag when a category drag or selection finishes. OnItemClicked
    /// clears it for an occupied-slot click, and SelectItem sets it back to true at its end.
    /// </summary>
    private bool mSelectDefault = true;

    /// <summary>
    /// the current selected item in the slot
    /// </summary>
    private Item mCurrentSelectedItem;

    /// <summary>
    /// currently highlighted empty slot
    /// </summary>
    private ItemSlot mCurrentSelectedItemSlot;

    /// <summary>
    /// Get and Set the current Selected Empty Slot
    /// </summary>
    public ItemSlot CurrentSelectedItemSlot
    {
        get { return mCurrentSelectedItemSlot; }
        // Clears the Selected flag on the previous slot before storing the new one, so this
        // controller leaves at most one tracked slot marked selected. Assigning null only
        // deselects.
        set
        {
			if (mCurrentSelectedItemSlot != null) {
                mCurrentSelectedItemSlot.Selected = false;
			}
			mCurrentSelectedItemSlot = value;
            if (mCurrentSelectedItemSlot != null)
            {
                mCurrentSelectedItemSlot.Selected = true;
            }
        }
    }

    /// <summary>
    /// Each static subscription here is paired with a removal in OnDestroy. Without that removal,
    /// the static event would keep calling into this component after it is destroyed.
    /// </summary>
    protected virtual void Awake()
    {
        Category.OnCategoryClickedContextStrings += OnCategoryButtonClickedStrings;
        Category.OnCategoryClicked += OnCategoryButtonClicked;
        ScrollToPosition.onDragTweenFinished += CategoryDragFinished;
        Item.OnItemClicked += OnItemClicked;
        Item.OnInstantEquipItem += HandleOnInstantEquipItem;
        Item.OnItemStartDrag += OnItemStartDrag;
        ItemSlot.OnItemSlotClicked += OnItemSlotClicked;
        mCategoryScroller.OnCategorySelected += CategoryDragFinished;
    }

    protected virtual void Start()
    {
    }

    protected virtual void OnDestroy()
    {
        Category.OnCategoryClickedContextStrings -= OnCategoryButtonClickedStrings;
        Category.OnCategoryClicked -= OnCategoryButtonClicked;
        ScrollToPosition.onDragTweenFinished -= CategoryDragFinished;
        Item.OnItemClicked -= OnItemClicked;
        Item.OnInstantEquipItem -= HandleOnInstantEquipItem;
        Item.OnItemStartDrag -= OnItemStartDrag;
        ItemSlot.OnItemSlotClicked -= OnItemSlotClicked;

        // This handler is added in Init rather than Awake, but it is removed here together with
        // the others.
        mSlotGroupManager.OnSlotGroupSet -= HandleOnSlotGroupSet;
        mCategoryScroller.OnCategorySelected -= CategoryDragFinished;
    }

    /// <summary>
    /// Every call starts an empty category dictionary and adds one more HandleOnSlotGroupSet
    /// subscription to the slot manager.
    /// </summary>
    public void Init()
    {
        mCategories = new Dictionary<string, GenericCategory>();
        mSlotGroupManager.OnSlotGroupSet += HandleOnSlotGroupSet;
    }
	
	public void LoadSlotGroup(string path, BaseObjectController controller)
	{
        // The load is asynchronous: the controller passed here is handed back to
        // OnSlotGroupLoaded, which instantiates the loaded prefab.
        Singleton<DataManager>.Inst.Load<BaseObjectController>(path, OnSlotGroupLoaded, controller);
	}

    /// <summary>
    /// Once a hull is loaded it is sent back to this - pretty easy really
    /// </summary>
    private void OnSlotGroupLoaded(object obj, BaseObjectController controller)
    {
        // The loaded object is expected to be a prefab GameObject, which is forwarded with
        // preloadSlotData set to false.
        GameObject k = obj as GameObject;
        DebugUtils.Assert(obj != null);
        SetSlotGroup(controller, k, false);
    }
    public void SetSlotGroup(BaseObjectController slotGroupController, GameObject prefab, bool preloadSlotData)
    {
        // The prefab is instantiated under mSlotGroupContainer and must carry a DynamicSlotGroup.
        // The stats list and its context path are then bound to the same controller.
        var newSlotGrp = NGUITools.AddChild(mSlotGroupContainer, prefab);
        mSlotGroupManager.SetSlotGroup(newSlotGrp.GetComponent<DynamicSlotGroup>(), slotGroupController, mItemScroller, mItemPrefab);
        mStatsList.SetController(slotGroupController);
        mStatsListPath.Path = slotGroupController.FullContextStr;
    }
    public void UpdateSlotGroupController(BaseObjectController slotGroupController)
    {
        // Rebinds the already instantiated slot group to a new controller without creating a new
        // prefab, so SlotGroup must already be set.
        mSlotGroupManager.SetSlotGroup(mSlotGroupManager.SlotGroup, slotGroupController, mItemScroller, mItemPrefab);
        mStatsList.SetController(slotGroupController);
        mStatsListPath.Path = slotGroupController.FullContextStr;
    }
    private void HandleOnSlotGroupSet()
    {
        // Runs once the slot manager has filled the slots, either at once or after init completes.
        // Clearing the slot first sends HighlightNextValidSlot down its no-slot branch, which
        // picks a slot for the selected item, if there is one.
        CurrentSelectedItemSlot = null;
		
        HighlightNextValidSlot(false);
        mDetailsPanelTabManager.SelectTabByString("ship");
    }
	
    /// <summary>
    /// Creates the items within the toolbar
    /// </summary>
    /// <param name="Equipment">what equipment to create these items from - pass list of nodes from data context as hull.Equipment</param>
    public void CreateItems(String[] Equipment, string equipCategory)
	{
        // Each entry is an object id looked up under "objects.". A definition whose type contains
        // "BLU" is shown only when a base exists and it owns at least one piece of the matching
        // blueprint. A definition with equipCategoryRestriction is shown only when equipCategory
        // occurs inside that restriction string.
        for (int i = 0; i < Equipment.Length; i++)
        {
            Context itemDef = Context.Root.Get("objects." + Equipment[i]);
            //if this items a blueprint lets check if  we have it and need to display it or not
            string type;
            if (itemDef.TryGetValue("type", out type) && !string.IsNullOrEmpty(type) && type.Contains("BLU"))
            {
                if (Singleton<RootView>.Inst.BaseControl == null)
                {
                    continue;
                }

                // The blueprint id is "BLU_" followed by the whole type value.
                string theBluId = StringUtil.EmptyStringBuilder.Append("BLU_").Append(type).ToString();
                BlueprintController bpc = Singleton<RootView>.Inst.BaseControl.GetBlueprint(theBluId);
                if (bpc == null || bpc.NumberOfPieces < 1)
                {
                    continue;
                }
            }

            string cat;
            // A null equipCategory skips every restricted item, while items without a restriction
            // always pass this check.
            if (itemDef.TryGetValue("equipCategoryRestriction", out cat) && (equipCategory == null || cat.IndexOf(equipCategory) == -1))
            {
                continue;
            }

            // The key drops the last three characters of the id, so "gunA01" and "gunA02" share
            // the key "gunA". An id shorter than three characters makes Substring throw.
            string tempCategory = Equipment[i].Substring(0, Equipment[i].Length - 3);

            int wepLevel;
            itemDef.TryGetValue("level", out wepLevel);
            // An existing key only gains the item. A new key is created with its tab group taken
            // from this first item's definition, so later items with the same key keep that group;
            // the tab is added only if it does not already exist.
            if (HasCategory(tempCategory))
            {
                AddItemContextToCategory(tempCategory, "objects." + Equipment[i], wepLevel);
            }
            else
            {
                GenericCategory iCatO = new GenericCategory();
                iCatO.Init(tempCategory);

                TBarHelper.CATEGORY_FILTERS tCat = TBarHelper.DetermineTabGroup(itemDef);

                iCatO.TabGroup = tCat;
                AddCategory(tempCategory, iCatO);
                AddItemContextToCategory(tempCategory, "objects." + Equipment[i], wepLevel);

                if (!TabExists(tCat))
                {
                    AddTab(tCat);
                }
            }
        }

        // Runs after every category exists; it refreshes the icon contexts and then opens the
        // Weapons tab, which also selects that tab's default category.
        UpdateAllCategoryContextPaths();
        SelectTab(TBarHelper.CATEGORY_FILTERS.Weapons);
    }

    public bool HasCategory(string value)
    {
        if (mCategories != null)
        {
            return mCategories.ContainsKey(value);
        }
        return false;
    }

    public void AddCategory(string s, GenericCategory c)
    {
        // A duplicate key is ignored, so no second button is added to the category scroller.
        if (mCategories.ContainsKey(s))
        {
            return;
        }
        mCategories.Add(s, c);
        mCategoryScroller.AddCategory(mCategoryPrefab, c);
    }


    public void AddItemContextToCategory(string s, string context, int level)
    {
        // An unknown category is ignored silently. The three overloads differ only in storing a
        // context with a level, a controller, or a plain context string.
        if (!mCategories.ContainsKey(s))
        {
            return;
        }

        mCategories[s].AddItemContextString(context, level);
    }

    /// <summary>
    /// add an object context to this category, if that category doesnt exist it will not
    /// </summary>
    public void AddItemContextToCategory(string s, BaseObjectController baseObject)
    {
        if (!mCategories.ContainsKey(s))
        {
            return;
        }

        mCategories[s].AddItemContext(baseObject);
    }

    /// <summary>
    /// add an object context to this category, if that category doesnt exist it will not
    /// </summary>
    public void AddItemContextToCategory(string s, string context)
    {
        if (!mCategories.ContainsKey(s))
        {
            return;
        }

        mCategories[s].AddItemContextString(context);
    }

    public bool TabExists(TBarHelper.CATEGORY_FILTERS tab)
    {
        // Without a tab manager this returns false, so CreateItems would try AddTab for each new
        // category, and AddTab then does nothing.
        if (mTabManager != null)
        {
            return mTabManager.TabExists(tab);
        }

        return false;
    }
    /// <summary>
    /// adds a tab, if it doesnt already exist
    /// </summary>
    public void AddTab(TBarHelper.CATEGORY_FILTERS cat, int indexModifier = 0)
    {
        // Nothing happens unless both the tab manager and the tab prefab are set; indexModifier is
        // passed on to the tab manager.
        if (mTabManager != null && mTabPrefab != null)
        {
            mTabManager.AddTab(cat, mTabPrefab, indexModifier);
        }
    }
    
    /// <summary>
    /// updates the categories so they have their contexts filled
    /// </summary>
    public void UpdateAllCategoryContextPaths()
    {
        mCategoryScroller.UpdateCategoryIconContexts();
    }

    /// <summary>
    /// selects a tab, and updates categories buttons to correspond to only that tab
    /// </summary>
    public void SelectTab(TBarHelper.CATEGORY_FILTERS cat, bool selectDefaultCategory = true)
    {
        // The call is skipped while the manager has no tabs, so selecting before any AddTab has no
        // effect.
        if (mTabManager != null && mTabManager.HasTabs())
        {
            mTabManager.SelectTab(cat, selectDefaultCategory);
        }
    }

    /// <summary>
    /// for filtering tabs (removing or adding)
    /// </summary>
    public void FilterTabs(TBarHelper.CATEGORY_FILTERS[] filters, bool selectDefault = true)
    {
        if (mTabManager != null)
        {
            mTabManager.FilterTabs(filters);
            // An empty filter array returns right after filtering, without selecting any tab.
            if (filters.Length == 0)
            {
                return;
            }
            if (selectDefault)
            {
                mTabManager.SelectDefaultTab();
            }
            else
            {
                // With selectDefault false the current tab is kept, unless filtering removed it,
                // in which case the default tab is selected.
                if (!mTabManager.TabExists(mTabManager.CurrentCategory))
                {
                    mTabManager.SelectDefaultTab();
                }
            }

        }
    }

    /// <summary>
    /// highlights an empty slot in the slot group - if it cant find any empty ones then the current one becomes null
    /// </summary>
    private void HighlightNextValidSlot(bool forceFindEmpty)
	{
        // Nothing can be highlighted until the manager has a slot group.
        if(mSlotGroupManager == null || mSlotGroupManager.SlotGroup == null)
        {
            return;
        }
        if (CurrentSelectedItemSlot != null)
        {
            // An existing slot is replaced only when an item is selected and either the slot's tab
            // group differs from the current tab or forceFindEmpty is set. With no slot, a new one
            // is picked whenever an item is selected. Either way the result goes through the
            // setter, which moves the Selected flag.
            if (((mTabManager != null && TBarHelper.TabGroupFromSlotType(CurrentSelectedItemSlot.Type) != mTabManager.CurrentCategory) || forceFindEmpty) && mCurrentSelectedItem != null)
            {
                CurrentSelectedItemSlot = mSlotGroupManager.SlotGroup.GetNextAvailableSlot(mCurrentSelectedItem.mAcceptableDropSlots);
            }
        }else if(mCurrentSelectedItem != null)
        {
            CurrentSelectedItemSlot = mSlotGroupManager.SlotGroup.GetNextAvailableSlot(mCurrentSelectedItem.mAcceptableDropSlots);
        }
    }

    private void OnItemSlotClicked(ItemSlot it)
	{
        CurrentSelectedItemSlot = it;
        // A slot click highlights that slot and switches to the tab matching its type, which
        // selects that tab's default category.
        SelectTab(TBarHelper.TabGroupFromSlotType(it.mType));
    }

    private void OnItemStartDrag(Item item, Item owner)
    {
        // Starting a drag switches the details panel back to its "ship" tab.
        mDetailsPanelTabManager.SelectTabByString("ship");
    }
    public void OnItemClicked(Item item, ItemSlot slot)
    { 
        // A null slot means the item was clicked in the scroller: the panel gets the item's
        // controller or, lacking one, its context path, and the selection is updated. A non-null
        // slot means an occupied slot was clicked.
        mDetailsPanelTabManager.SelectTabByString("item");

        if (mDetailsPanelContext != null && slot == null)
		{
            if(item.Controller != null)
            {
                mDetailsPanelContext.SetContext(item.Controller);
                mDetailsPanelContext.CurrentItem = item;
            }
            else
            {
                mDetailsPanelContext.SetContext(item.mContextPath.Path);
                mDetailsPanelContext.CurrentItem = item;
            }
            OnNewItemSelected(item);
			// When the category list is vertical it'll need to use transform.position.y or transform.position.x
			float itemPos = (item.transform.position.y);
			float centre = (mItemScroller.CentredOnObjectY);
			// The list scrolls only when the item sits above the scroller's centre on y; items
			// below the centre are left in place.
			if (itemPos > centre) {
				mItemScroller.ItemScrollToPos(item.gameObject);
            }
        }

        else if (slot != null)
        {
            // Cleared so that any CategoryDragFinished before SelectItem resets it spawns items
            // without choosing a default.
            mSelectDefault = false;
            OnOccupiedSlotClicked(item, slot as ItemSlot);
            CurrentSelectedItemSlot = slot;
        }
    }


    private void OnOccupiedSlotClicked(Item item, ItemSlot slot)
    {
        // The tab and category are selected first, with selectDefault false, so the scroller shows
        // the item's category without auto-selecting another item. SelectItem then finds the item
        // in that list.
        SelectTab(TBarHelper.TabGroupFromSlotType(slot.mType), false);
        SelectCategory(item.CurrentCategory, false);
        
		SelectItem(item, slot);
    }

    private void OnNewItemSelected(Item item)
    {
        // Relies on OnItemClicked having just set the panel's CurrentItem to the clicked item.
        // Clicking the already selected item again therefore returns without changing the
        // highlight.
        if (mCurrentSelectedItem != null)
        {
            if (mCurrentSelectedItem == mDetailsPanelContext.CurrentItem)
            {
                return;
            }
            mCurrentSelectedItem.Select(false);
        }
        mCurrentSelectedItem = mDetailsPanelContext.CurrentItem;


        mDetailsPanelContext.CurrentItem.Select(true);
        mDetailsPanelTabManager.SelectTabByString("item");
    }

    /// <summary>
    /// instantly equip the item 
    /// </summary>
    private void HandleOnInstantEquipItem(Item item)
    {
        AddItemToSlot(item);
    }

    private void AddItemToSlot(Item item)
    {
        // Acts only when a slot is highlighted and the item accepts it. Instead of moving the
        // scroller item, the scroller creates a new copy at the same local position, the copy goes
        // into the slot, and the next slot is highlighted.
        if (CurrentSelectedItemSlot != null && item.SlotCheck(CurrentSelectedItemSlot))
        {
            Vector3 pos = item.transform.localPosition;
            Item added;
            if (item.Controller != null)
            {
                added = mItemScroller.AddItemAndReturn(item.Controller, mItemPrefab, pos, false);
            }
            else
            {
                // For items without a controller, the copy is built from the context path with a
                // leading "/" added.
                added = mItemScroller.AddItemAndReturn("/" + item.mContextPath.Path, mItemPrefab, pos, false);
            }

            CurrentSelectedItemSlot.PlaceItemInSlot(added);
            HighlightNextValidSlot(false);
        }
    }

    /// <summary>
    /// Called from the tab generator. When a tab is clicked, select the category and show
    /// the relevant scroller items.
    /// </summary>
    public void SelectCategory(string category, bool selectDefault = true)
    {
        // The scroller is expected to return a category for this name. Its controller list takes
        // precedence over its context strings when items are spawned.
        var selectedCategory = mCategoryScroller.SelectCategoryAndReturn(category, selectDefault);

        // Centre the category that we clicked.
        mCategoryScroller.SetCenteredObject(selectedCategory.gameObject);

        // Show the scroller items.
        if (selectedCategory.ItemControllers != null)
        {
            SpawnCategoryItemList(selectedCategory.ItemControllers, selectedCategory, selectDefault);
        }
        else if (selectedCategory.ItemContexts != null)
        {
            SpawnCategoryItemList(selectedCategory.ItemContexts, selectedCategory, selectDefault);
        }
    }


    private void OnCategoryButtonClickedStrings(string[] s, GameObject butt, Category cat, bool selectDefault)
    {
        // Context-string category clicks only centre the button and re-highlight a slot; they do
        // not spawn items here.
        mCategoryScroller.SetCenteredObject(butt);
        HighlightNextValidSlot(false);
    }

    private void OnCategoryButtonClicked(Game.Controllers.Base.BaseObjectController[] s, GameObject butt, Category cat, bool selectDefault)
    {
        mCategoryScroller.SetCenteredObject(butt);
        SpawnCategoryItemList(s, cat, selectDefault);
    }

    private void SpawnCategoryItemList(Game.Controllers.Base.BaseObjectController[] s, Category cat, bool selectDefault, bool forced = false)
    {
        if (mItemScroller != null)
        {
            // Respawning is skipped when the scroller already shows this category, unless forced.
            // The label comes from processing a "[/s.<group>]" token: a tab group named A_B
            // becomes "[/s.a b]".
            if (forced || mItemScroller.CurrentCategory != cat.GenericCategory.Category)
            {
                mItemScroller.SpawnItemList(s, mItemPrefab, cat.GenericCategory.Category, selectDefault);
                mTabCategoryLabel.text = Context.Root.Process(StringUtil.EmptyStringBuilder.Append("[/s.").Append(cat.GenericCategory.TabGroup.ToString().Replace('_', ' ').ToLower()).Append("]").ToString());
                SetTabCategoryIcon(mTabCategoryLabel.text);
            }
        }
    }

    private void SpawnCategoryItemList(string[] s, Category cat, bool selectDefault, bool forced=false)
    {
        if (mItemScroller != null)
        {
            // Same flow as the controller overload, for categories that hold context strings.
            if(forced || mItemScroller.CurrentCategory != cat.GenericCategory.Category)
            {
                mItemScroller.SpawnItemList(s, mItemPrefab, cat.GenericCategory.Category, selectDefault);
                mTabCategoryLabel.text = Context.Root.Process(StringUtil.EmptyStringBuilder.Append("[/s.").Append(cat.GenericCategory.TabGroup.ToString().Replace('_', ' ').ToLower()).Append("]").ToString());
                SetTabCategoryIcon(mTabCategoryLabel.text);
            }
        }
    }

    private void SetTabCategoryIcon(string label)
    {
        if (mTabCategoryIcon == null)
        {
            return;
        }
        // Matches the processed label text exactly; only "Weapons", "Shields" and "Armor" get
        // their own icons, and any other text gets the special icon.
        switch (label)
        {
            case "Weapons":
                mTabCategoryIcon.spriteName = "ui_icons_slot_weapon";
                break;
            case "Shields":
                mTabCategoryIcon.spriteName = "ui_icons_slot_shield";
                break;
            case "Armor":
                mTabCategoryIcon.spriteName = "ui_icons_slot_armor";
                break;
            default:
                mTabCategoryIcon.spriteName = "ui_icons_slot_special";
                break;
        }
    }

    public void CategoryDragFinished(SelectableMonoObject g)
    {
        // Serves both the static drag-tween event and the category scroller's selection event;
        // objects that are not a Category are ignored.
        if (g == null)
        {
            return;
        }
        if (g is Category)
        {
            Category icat = g as Category;
            if (icat.ItemControllers != null)
            {
                SpawnCategoryItemList(icat.ItemControllers, icat, mSelectDefault);
            }
            else if (icat.ItemContexts != null)
            {
                SpawnCategoryItemList(icat.ItemContexts, icat, mSelectDefault);
            }
        }
    }

    /// <summary>
    /// Select Item Method
    /// </summary>
    /// <param name="item"></param>
    public void SelectItem(Item item, ItemSlot slot)
	{
        // The details panel is pointed at the clicked item. The scroller's own copy is then looked
        // up by context path, because the clicked item may be the one sitting in a slot.
        if(item.Controller != null)
        {
            mDetailsPanelContext.SetContext(item.Controller);
            mDetailsPanelContext.CurrentItem = item;
        }
        else
        {
            mDetailsPanelContext.SetContext(item.mContextPath.Path);
            mDetailsPanelContext.CurrentItem = item;
        }
        // There are times when the item scroller is null!

        if (mItemScroller != null)
        {
            Item ItemInScroll = mItemScroller.FindItemInScroller(item.mContextPath.Path);
		
            if (ItemInScroll != null)
            {
				// Like above, needs to account for a horizontal list when using transform.position.x
				float itemPos = ItemInScroll.CachedTrans.position.y;
				float centre = mItemScroller.CentredOnObjectY;
				if (itemPos > centre) {
					mItemScroller.ItemScrollToPos(ItemInScroll.gameObject);
				}
				
                // The highlight moves from the previous item to the scroller copy, which becomes
                // mCurrentSelectedItem.
                if (mCurrentSelectedItem != null)
                {
                    mCurrentSelectedItem.Select(false);
                }
                mCurrentSelectedItem = ItemInScroll;
                ItemInScroll.Select(true);
            }
        }
        // Reset whether or not the item was found, which restores default selection for later
        // category changes.
        mSelectDefault = true;
    }
}
