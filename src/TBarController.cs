/*
 * Drives a dialog that lists categories, the items in the selected category, slot groups and
 * optional filter tabs, and keeps a details panel and a pointer sprite in step with the selected
 * item. It listens to static Category, Item and ScrollToPosition events, subscribing in Awake and
 * removing them in OnDestroy. Choosing a category spawns its items in the item scroller. Clicking
 * a listed item shows it in the details panel, and clicking the same item again puts it into the
 * highlighted slot. While an item list or tab is loading, SelectItem stores its request and Update
 * replays it a few frames later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Game.Controllers.Base;
using Game.UIControllers.TBar.Components;
using Lib.Core;
using Lib.Engine;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.Common;
using UnityEngine;

public class TBarController : DialogController
{
	#region Editor
	public GameObject mItemPrefab;
    public GameObject mCategoryPrefab;
    public CategoryScrollerManager mCategoryScroller;
    public ItemScrollerManager mItemScroller;
    /// <summary>
    /// Its centred object decides CurrectCategory, and Awake sets it to centre relative to the item
    /// scroller's transform.
    /// </summary>
    public ScrollToPosition mCategoryScollToPos;
    public UICenterOnChild mSloTGroupCentreOnChild;
    public SlotScrollerManager mSlotScroller;
    public GameObject mSlotGroupPrefab;
    /// <summary>
    /// Only its Y position changes, to line up with the selected item; X and Z are kept.
    /// </summary>
    public UISprite mItemPointer;
    public DetailsPanel mDetailsPanelContext;
    public GameObject mTabPrefab;
    public TabManager mTabManager;
	#endregion
	#region Non Editor    

    /// <summary>
    /// Raised from OnItemClicked when an item inside a slot is clicked.
    /// </summary>
    public delegate void OccupiedSlotClicked(Item item, ItemSlot slot);
    
    public static event OccupiedSlotClicked OnOccupiedSlotClicked;

    /// <summary>
    /// Keyed by category name and created by Init; AddCategory ignores a name that is already
    /// present.
    /// </summary>
    private Dictionary<string, GenericCategory> mCategories;
    private DialogController mDialog;

    /// <summary>
    /// mLoading is set when an item list is spawned or a tab is selected. While it is set,
    /// SelectItem stores its arguments in mLoadingItem and mLoadingSlot instead of acting, and
    /// Update replays them once mLoadingCount reaches 2.
    /// </summary>
    private bool mLoading;
    private int mLoadingCount;
    private Item mLoadingItem;
    private ItemSlot mLoadingSlot;
    #endregion

    public DialogController Dialog
    {
        get
        {
            return mDialog;    
        }
    }

    /// <summary>
    /// Set false when an occupied slot is clicked and there are listeners. Update replays a stored
    /// selection only while this is false, and it is passed as selectDefault when a category drag
    /// finishes.
    /// </summary>
    private bool mSelectDefault = true;

    protected override void Awake()
    {
        Category.OnCategoryClickedContextStrings += OnCategoryButtonClickedStrings;
        Category.OnCategoryClicked += OnCategoryButtonClicked;
        // Both drag handlers share one event; CategoryDragFinished acts only on Category objects
        // and ItemDragFinished only on Item objects.
        ScrollToPosition.onDragTweenFinished += CategoryDragFinished;
        ScrollToPosition.onDragTweenFinished += ItemDragFinished;
        Item.OnItemClicked += OnItemClicked;
        Item.OnInstantEquipItem += HandleOnInstantEquipItem;
        mItemScroller.OnListChanged += HandleOnListChanged;
        mSlotScroller.OnNewGroupSelected += HandleOnNewGroupSelected;

        if( mCategoryScollToPos != null )
        {
			mCategoryScollToPos.CentreOnObjectTransform = mItemScroller.transform;
        }
    }

    void Update()
    {
        if (mLoading && !mSelectDefault)
        {
            // Counting starts at 0, so the stored item is selected on the third Update after
            // loading began: 0 to 1, 1 to 2, then select. Clearing mLoading first lets SelectItem
            // act instead of storing the request again.
            if (mLoadingCount >= 2)
            {
                mLoading = false;

                SelectItem(mLoadingItem, mLoadingSlot);
            }
            else
            {
                ++mLoadingCount;
            }
        }
    }

    void Start()
    {
        // With tabs present, the category is left to tab selection; otherwise the first category
        // is selected straight away.
        if(mTabManager == null || !mTabManager.HasTabs())
        {
            mCategoryScroller.SelectCategory(0, true);
        }
    }

    protected override void OnDestroy()
    {
        Category.OnCategoryClicked -= OnCategoryButtonClicked;
        ScrollToPosition.onDragTweenFinished -= ItemDragFinished;
        Item.OnItemClicked -= OnItemClicked;
        ScrollToPosition.onDragTweenFinished -= CategoryDragFinished;
        Category.OnCategoryClickedContextStrings -= OnCategoryButtonClickedStrings;
        Item.OnInstantEquipItem -= HandleOnInstantEquipItem;
        mItemScroller.OnListChanged -= HandleOnListChanged;
        mSlotScroller.OnNewGroupSelected -= HandleOnNewGroupSelected;
    }

    public void Init(DialogController dialog)
    {
        // AddCategory and the AddItemContextToCategory overloads use this dictionary without a
        // null check, so Init must run before them.
        mCategories = new Dictionary<string, GenericCategory>();
        mDialog = dialog;
    }
        
    ItemSlot mCurrentSelectedItemSlot;
    public ItemSlot CurrentSelectedItemSlot
    {
        get
        {
            return mCurrentSelectedItemSlot;
        }
        set
        {
            // Clearing the old slot's highlight before storing the new one keeps at most one slot
            // highlighted through this setter; assigning null only removes the highlight.
            if (mCurrentSelectedItemSlot != null)
            {
                mCurrentSelectedItemSlot.Selected = false;
            }

            mCurrentSelectedItemSlot = value;

            if (mCurrentSelectedItemSlot != null)
            {
                mCurrentSelectedItemSlot.Selected = true;
            }
        }
    }

    public bool HasCategory(string s)
    {
        if (mCategories != null)
        {
            return mCategories.ContainsKey(s);
        }

        return false;
    }

    public void AddCategory(string s, GenericCategory c)
    {
        // A repeated name is ignored, so each category prefab is spawned only once per name.
        if (mCategories.ContainsKey(s))
        {
            return;
        }

        mCategories.Add(s, c);

		mCategoryScroller.AddCategory(mCategoryPrefab, c);
    }

    public void AddItemContextToCategory(string s, BaseObjectController baseObject)
    {
        if (!mCategories.ContainsKey(s))
        {
            return;
        }

        mCategories[s].AddItemContext(baseObject);
    }

    public void AddItemContextToCategory(string s, string context)
    {
        if (!mCategories.ContainsKey(s))
        {
            return;
        }

        mCategories[s].AddItemContextString(context);
    }

    public bool CheckItemContextExists(string s, string context)
    {
        if (!mCategories.ContainsKey(s))
        {
            return false;
        }

        return mCategories[s].ItemContextExist(context);
    }

    public bool CheckItemContextExists(string s, BaseObjectController baseObject)
    {
        if (!mCategories.ContainsKey(s))
        {
            return false;
        }

        return mCategories[s].ItemContextExist(baseObject);
    }

    public void RefreshSelectedCategoryItemList()
    {
        // Forces a respawn even if the scroller already shows this category, and takes the
        // category centred by the scroll helper rather than the scroller's own record.
        var category = mCategoryScroller.GetCategoryByString(CurrectCategory());

        if (category.ItemControllers != null)
        {
            spawnCategoryItemList(category.ItemControllers, category, false, true);
        }
        else if (category.ItemContexts != null)
        {
            spawnCategoryItemList(category.ItemContexts, category, false, true);
        }
    }

    public void AddItemContextToCategory(string s, string context, int level)
    {
        if (!mCategories.ContainsKey(s))
        {
            return;
        }

        mCategories[s].AddItemContextString(context, level);
    }

    public void OnCategoryButtonClicked(BaseObjectController[] s, GameObject butt, Category cat, bool selectDefault)
    {
		mCategoryScollToPos.CentreOnItem(butt);

        spawnCategoryItemList(s, cat, selectDefault);
    }

    public void SelectCategoryTabClicked(int index, bool selectDefault = true)
    {
        Category cat = mCategoryScroller.SelectCategoryAndReturn(index, selectDefault);

        mCategoryScollToPos.CentreOnItem(cat.gameObject);

        if (cat.ItemControllers != null)
        {
            spawnCategoryItemList(cat.ItemControllers, cat, selectDefault);
        }
        else if (cat.ItemContexts != null)
        {
            spawnCategoryItemList(cat.ItemContexts, cat, selectDefault);
        }
    }

    private void HandleOnNewGroupSelected()
    {
        CurrentSelectedItemSlot = null;

        HighlightNextValidSlot(false);
    }

    private void HighlightNextValidSlot(bool forceFindEmpty)
    {
        // Nothing happens until a slot group is active and an item is selected.
        if (mSlotScroller == null || mSlotScroller.ActiveSlotGroup == null || mCurrentSelectedItem == null)
        {
            return;
        }

        if (CurrentSelectedItemSlot != null)
        {
            // An existing slot is kept unless its slot type maps to a different tab than the
            // active one or forceFindEmpty is set. For example, a slot of type AM maps to Armor,
            // so with the Shields tab active the next available slot for the item's acceptable
            // drop slots is looked up.
            if ((mTabManager != null && TBarHelper.TabGroupFromSlotType(CurrentSelectedItemSlot.Type) != mTabManager.CurrentCategory) ||
                forceFindEmpty)
            {
                CurrentSelectedItemSlot = mSlotScroller.ActiveSlotGroup.GetNextAvailableSlot(mCurrentSelectedItem.mAcceptableDropSlots);
            }
        }
        else
        {
            CurrentSelectedItemSlot = mSlotScroller.ActiveSlotGroup.GetNextAvailableSlot(mCurrentSelectedItem.mAcceptableDropSlots);
        }
    }

    public void SelectCategory(string category, bool selectDefault = true)
    {
        Category cat = mCategoryScroller.SelectCategoryAndReturn(category, selectDefault);

        mCategoryScollToPos.CentreOnItem(cat.gameObject);

        if (cat.ItemControllers != null)
        {
            spawnCategoryItemList(cat.ItemControllers, cat, selectDefault);
        }
        else if (cat.ItemContexts != null)
        {
            spawnCategoryItemList(cat.ItemContexts, cat, selectDefault);
        }
    }

    public void updateAllCategoryContextPaths()
    {
        mCategoryScroller.UpdateCategoryIconContexts();
    }

    public void OnCategoryButtonClickedStrings(String[] s, GameObject butt, Category cat, bool selectDefault)
    {
		// This handler spawns no item list; CategoryDragFinished does that for categories that
		// hold ItemContexts.
		mCategoryScollToPos.CentreOnItem(butt);

        HighlightNextValidSlot(false);
    }

    public void SelectDefaultCategory()
    {
        mCategoryScroller.SelectCategory(0, false);
    }

    public void selectDefaultIcon()
    {
        mItemScroller.SelectItem(0);
    }

    public void SelectTab( TBarHelper.CATEGORY_FILTERS cat, bool selectDefaultCategory = true )
    {
        if( mTabManager != null && mTabManager.HasTabs() )
        {
            // Starts the loading delay so that an item selection requested during the tab switch
            // is stored for Update.
            mLoading = true;
            mLoadingCount = 0;

            mTabManager.SelectTab( cat, selectDefaultCategory );
        }
    }

    public void spawnCategoryItemList( BaseObjectController[] s, Category cat, bool selectDefault, bool forced = false )
    {
        if( mItemScroller != null )
        {
            // Skips the respawn when the scroller already shows this category name, unless forced
            // is set.
            if( forced || mItemScroller.CurrentCategory != cat.GenericCategory.Category )
            {
                // Only this overload starts the loading delay; the string overload below spawns
                // without it.
                mLoading = true;
                mLoadingCount = 0;

                mItemScroller.SpawnItemList( s, mItemPrefab, cat.GenericCategory.Category, selectDefault );
            }
        }
    }

    public void spawnCategoryItemList( string[] s, Category cat, bool selectDefault, bool forced = false )
    {
        if( mItemScroller != null )
        {
            if( forced || mItemScroller.CurrentCategory != cat.GenericCategory.Category )
            {
                mItemScroller.SpawnItemList( s, mItemPrefab, cat.GenericCategory.Category, selectDefault );
            }
        }
    }

    public void CategoryDragFinished(SelectableMonoObject g)
    {
        if (g == null)
        {
            return;
        }

        if (g is Category)
        {
            Category category = g as Category;

            if (category.ItemControllers != null)
            {
                spawnCategoryItemList(category.ItemControllers, category, mSelectDefault);

            }
            else if (category.ItemContexts != null)
            {
                spawnCategoryItemList(category.ItemContexts, category, mSelectDefault);
            }
        }
    }

    public string CurrectCategory()
    {
        // Returns the category name of the centred object, or an empty string when nothing is
        // centred or the centred object holds no Category.
        if (mCategoryScollToPos.centeredObject != null)
        {
            Category cat = mCategoryScollToPos.centeredObject.GetComponentInChildren<Category>();

            if(cat != null)
            {
                return cat.GenericCategory.Category;
            }
        }

        return String.Empty;
    }

    public void ItemDragFinished(SelectableMonoObject g)
    {
        if (g == null)
        {
            return;
        }

        if (g is Item)
        {
            // Moves the pointer to the centred item's height and shows that item's controller in
            // the details panel.
            var oldPos = mItemPointer.transform.position;
            float newPos = mItemScroller.CentredOnObjectY;
            mItemPointer.transform.position = new Vector3(oldPos.x, newPos, oldPos.z);

            mDetailsPanelContext.SetContext(((Item)g).Controller);
        }
    }

    Item mCurrentSelectedItem;
    public void SelectItem(Item item, ItemSlot slot)
    {
        // While loading, the request is only stored; Update calls this method again with the
        // stored arguments once loading ends.
        if( !mLoading )
        {

            if( item.Controller != null )
            {
                mDetailsPanelContext.SetContext( item.Controller );
            }
            else
            {
                mDetailsPanelContext.SetContext( item.mContextPath.Path );
            }

            mDetailsPanelContext.CurrentItem = item;

            if( mItemScroller != null )
            {
                // The item is looked up by path in the current list, so the object highlighted is
                // the one in the scroller, which need not be the object passed in.
                var itemInScroller = mItemScroller.FindItemInScroller( item.mContextPath.Path );

                if( itemInScroller != null )
                {
                    var itemPosY = itemInScroller.CachedTrans.position.y;
                    var pointerPosY = mItemScroller.CentredOnObjectY;

                    // An item above the pointer is scrolled into the pointer's row; an item at or
                    // below it leaves the list still, and the pointer moves to it instead.
                    if( itemPosY > pointerPosY )
                    {
                        mItemScroller.ItemScrollToPos( itemInScroller.gameObject );
                    }
                    else
                    {
                        var oldPos = mItemPointer.transform.position;
                        mItemPointer.transform.position = new Vector3( oldPos.x, itemPosY, oldPos.z );
                    }

                    if( mCurrentSelectedItem != null )
                    {
                        mCurrentSelectedItem.Select( false );
                    }

                    mCurrentSelectedItem = itemInScroller;

                    itemInScroller.Select( true );
                }
            }

            // Clearing the stored request and restoring mSelectDefault ends any replay cycle
            // started by an occupied-slot click.
            mLoadingItem = null;
            mLoadingSlot = null;
            mSelectDefault = true;
        }
        else
        {
            mLoadingItem = item;
            mLoadingSlot = slot;
        }
    }

    public Item GetItemByContext( String path )
    {
        return mItemScroller.FindItemInScroller( path );
    }

    public void OnItemClicked(Item item, ItemSlot slot)
    {
       
        // A null slot means the click came from the item list; a non-null slot means an item
        // inside a slot was clicked.
        if (mDetailsPanelContext != null && slot == null )
        {
            if (item.Controller != null)
            {
                mDetailsPanelContext.SetContext(item.Controller);
            }
            else
            {
                mDetailsPanelContext.SetContext(item.mContextPath.Path);
            }

            mDetailsPanelContext.CurrentItem = item;

            // Called after CurrentItem is set, so OnNewItemSelected compares the previous
            // selection with the clicked item.
            OnNewItemSelected(item);

            var oldPos = item.transform.position.y;
            float currentPos = mItemScroller.CentredOnObjectY;

            // Same pointer rule as SelectItem: scroll when the item is above the pointer,
            // otherwise move the pointer to the item's height.
            if (oldPos > currentPos)
            {
                mItemScroller.ItemScrollToPos(item.gameObject);
            }
            else
            {
                var mOldPos = mItemPointer.transform.position;
                mItemPointer.transform.position = new Vector3(mOldPos.x, oldPos, mOldPos.z);
            }
        }
        else if (slot != null)
        {
            if (OnOccupiedSlotClicked != null)
            {
                // With mSelectDefault off, Update replays any selection stored while loading, and
                // finished category drags stop selecting a default item.
                mSelectDefault = false;

                OnOccupiedSlotClicked(item, slot);
            }

            // The clicked slot becomes the highlighted target for AddItemToSlot, even when there
            // are no listeners.
            CurrentSelectedItemSlot = slot;

        }
    }

    void OnNewItemSelected(Item item)
    {
        if (mCurrentSelectedItem != null)
        {
            // A match means the already-selected item was clicked again, which places it into the
            // highlighted slot instead of selecting it again.
            if (mCurrentSelectedItem == mDetailsPanelContext.CurrentItem)
            {
                AddItemToSlot(item);

                return;
            }
            else
            {
                mCurrentSelectedItem.Select(false);
            }
        }

        mCurrentSelectedItem = mDetailsPanelContext.CurrentItem;
        mDetailsPanelContext.CurrentItem.Select(true);
    }

    private void HandleOnInstantEquipItem(Item item)
    {
        // Uses the same path as a second click, so it also needs a highlighted slot that accepts
        // the item.
        AddItemToSlot(item);
    }
    public void AddItemToSlot(Item item)
    {
        // Does nothing unless a slot is highlighted and the item passes that slot's SlotCheck.
        if (CurrentSelectedItemSlot != null && item.SlotCheck(CurrentSelectedItemSlot))
        {
            var localPos = item.transform.localPosition;

            Item itemInScroller;

            if (item.Controller != null)
            {
                // The slot receives a new Item built by the item scroller at the clicked item's
                // local position, from the controller when there is one, otherwise from the
                // context path with a leading '/'.
                itemInScroller = mItemScroller.AddItemAndReturn(item.Controller, mItemPrefab, localPos, false);
            }
            else
            {
                itemInScroller = mItemScroller.AddItemAndReturn("/" + item.mContextPath.Path, mItemPrefab, localPos, false);
            }

            CurrentSelectedItemSlot.PlaceItemInSlot(itemInScroller);
            
            // Because forceFindEmpty is false, the highlight stays on the same slot unless that
            // slot no longer matches the active tab.
            HighlightNextValidSlot(false);
        }
    }

    /// <summary>
    /// This is to spawn the category's slotgroup data
    /// </summary>
    public void addSlotGroups( BaseObjectController[] groupControllers, bool preloadSlotData )
    {
        if (mSlotScroller != null && mSlotGroupPrefab != null)
        {
            mSlotScroller.SpawnSlotGroupList(groupControllers, mSlotGroupPrefab);

            // With preloadSlotData set, slot contents are filled from the item prefab and scroller
            // right after the groups spawn.
            if( preloadSlotData )
            {
                mSlotScroller.SetSlotsContent(mItemPrefab, mItemScroller);
            }
        }
    }

    public void SelectDefaultSlotGroup()
    {
        if (mSlotScroller != null)
        {
            mSlotScroller.SelectDefaultSlotGroup();
        }
    }

    public SlotGroup GetSlotGroupByControllerId(String id)
    {
        if (mSlotScroller != null)
        {
            return mSlotScroller.GetSlotGroupByControllerId(id);
        }

        return null;
    }

    public void ScrollToSlotGroup(Transform t)
    {
        if ( mSloTGroupCentreOnChild != null)
        {
            mSloTGroupCentreOnChild.CenterOn(t);
        }
    }

    /// <summary>
    /// indexModifier shifts the enum value that TabManager.AddTab uses to pick the tab colour.
    /// </summary>
    public void AddTab(TBarHelper.CATEGORY_FILTERS cat, int indexModifier = 0)
    {
        if ( mTabManager != null && mTabPrefab != null )
        {
            mTabManager.AddTab(cat, mTabPrefab, indexModifier);    
        }
    }

    public bool TabExists(TBarHelper.CATEGORY_FILTERS tab)
    {
        if (mTabManager != null)
        {
            return mTabManager.TabExists(tab);    
        }

        return false;
    }

    public void AddSlotGroup(BaseObjectController groupController, GameObject prefab, bool preloadSlotData = false)
    {
        if (mSlotScroller != null)
        {
            mSlotScroller.AddSlotGroup(groupController, prefab);
            
            if (preloadSlotData)
            {
                mSlotScroller.SetSlotsContent(mItemPrefab, mItemScroller);
            }
        }
    }

    private void HandleOnListChanged(bool currentItemRemoved)
    {
        
        if (currentItemRemoved)
        {
            // When the selected item leaves the list, the first remaining item is selected; if the
            // list is now empty, its category is removed and category 0 is selected.
            if (mItemScroller.NumItems > 0)
            {
                mItemScroller.SelectItem(0);
            }
            else
            {

                mCategoryScroller.RemoveCategory(mCategoryScroller.GetCategoryByString(mItemScroller.CurrentCategory));

                SelectDefaultCategory();
            }
        }
    }

	public void OnControllerDisposed(BaseObjectController disposedController, string categoryName)
	{
        // An unknown category name is ignored.
        var category = mCategoryScroller.GetCategoryByString(categoryName);

        if (category != null)
        {
            category.GenericCategory.RemoveItemContext(disposedController);
        }
	}
	
    //YOU MUST HAVE MORE THAN ONE WHEN CALLING THIS!
    public void FilterTabs(TBarHelper.CATEGORY_FILTERS[] filters, bool selectDefault = true )
    {
        if (mTabManager != null)
        {
            // Tabs are hidden and shown again even when filters is empty; only the default-tab
            // selection is skipped in that case.
            mTabManager.FilterTabs(filters);

            if( filters.Length == 0 )
            {
                return;    
            }

            // With selectDefault off, the current tab is kept while it is still visible, and only
            // a tab hidden by this filter falls back to the default; TabManager.SelectTab ignores
            // a tab that is already active.
            if (selectDefault)
            {
                mTabManager.SelectDefaultTab();
            }
            else if( !mTabManager.TabExists(mTabManager.CurrentCategory) )
            {
                mTabManager.SelectDefaultTab();    
            }
        }
    }
}
