/*
 * Manages a scrolling list of Item entries laid out in a UIGrid. SpawnItemList destroys the
 * previous items and builds new ones from controllers or context strings, and each item is kept in
 * mItems with disposing and refresh handlers attached. Clicking an item in the list places the
 * research or blueprint button under it and subscribes to the matching blueprint controller. When
 * that blueprint completes, or a research lab reports research activity, OnItemRefresh updates
 * every item and the buttons of the selected one. SetCenteredObject moves the selection between
 * SelectableMonoObject components and raises OnItemSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Lib.Engine.Components;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core.Logging;
using Lib.Engine.Entity.UI.UIManagement;
using Game.UIControllers.TBar.Components;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.Common;
using Game.UIControllers.ShipFactory.Components;
using Game.Controllers.Base;
using Game.Entity;

public class ItemScrollerManager : MonoBehaviour
{
    /// <summary>
    /// Raised with true whenever an item reports that it is disposing.
    /// </summary>
    public event Action<bool> OnListChanged;
    public event Action<SelectableMonoObject> OnItemSelected;
    public UIGrid mLayoutGrid;

    [SerializeField]
    private ScrollToPosition mScollToPos;
    public UnityEngine.GameObject mItemScrollToObject;
    public UIScrollView mScroller;
    public DialogController mDialogManager;

    [SerializeField]
    private MultiStateButton mResearchButton;

    [SerializeField]
    private MultiStateButton mBlueprintButton;
    /// <summary>
    /// Created by SpawnItemList; NumItems, CreateItem and FindItemInScroller use it without a null
    /// check, so a spawn must happen first.
    /// </summary>
    private List<Item> mItems;
    private int mItemDepth;
    private SelectableMonoObject mCurrentSelectedItem;
    private List<ModuleController> mResLabs;
    ContextPathComponent mResearchButtonPath;
    ContextLabelComponent mResearchButtonLabel;
    ContextPathComponent mBlueprintButtonPath;
    ContextLabelComponent mBlueprintButtonLabel;
    /// <summary>
    /// Only one blueprint controller is subscribed at a time; HandleOnItemClicked swaps it.
    /// </summary>
    BlueprintController mCurBlueprintController;
    private string mCurrentCategory = System.String.Empty;

    /// <summary>
    /// The world y of the transform that ScrollToPosition centres on, or 0 when there is no
    /// ScrollToPosition.
    /// </summary>
    public float CentredOnObjectY
    {
        get
        {
            if (mScollToPos != null)
            {
                return mScollToPos.CentreOnObjectTransform.position.y;
            }
            return 0f;
        }
    }

    public int NumItems
    {
        get
        {
            return mItems.Count;
        }
    }

    public string CurrentCategory
    {
        get
        {
            return mCurrentCategory;
        }
    }


    private void Awake()
    {
        Item.OnItemClicked += HandleOnItemClicked;
        if (mResearchButton != null)
        {
            NGUITools.SetActive(mResearchButton.gameObject, false);
            mResearchButtonPath = mResearchButton.GetComponent<ContextPathComponent>();
            // Passing true also searches inactive children, which is needed because the button was
            // hidden just above; the first label found is used.
            mResearchButtonLabel = mResearchButton.GetComponentsInChildren<ContextLabelComponent>(true)[0];
        }
        if (mBlueprintButton != null)
        {
            NGUITools.SetActive(mBlueprintButton.gameObject, false);
            mBlueprintButtonPath = mBlueprintButton.GetComponent<ContextPathComponent>();
            mBlueprintButtonLabel = mBlueprintButton.GetComponentsInChildren<ContextLabelComponent>(true)[0];
        }

        if (mScollToPos != null && mItemScrollToObject != null)
        {
            mScollToPos.CentreOnObjectTransform = mItemScrollToObject.transform;
        }

        //Find all research modules.
        if (mResLabs == null)
        {
            mResLabs = new List<ModuleController>();
            // Keeps each ModuleController whose context has type.category equal to "research" and
            // that is not an EditModuleController, and subscribes to its activity changes. This
            // runs only while mResLabs is still null.
            List<ModuleController> mc = Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<ModuleController>();
            for (int i = 0; i < mc.Count; i++)
            {
                ModuleController c = mc[i];
                Context type = Context.Root.Get(c.FullContextStr);
                string categoryType;
                if (type.TryGetValue("type.category", out categoryType) && string.IsNullOrEmpty(categoryType) == false)
                {
                    if (categoryType == "research")
                    {
                        if ((c is EditModuleController) == false)
                        {// not edit mode.
                            mResLabs.Add(c);
                            c.OnActivityStateChange += OnResearchLabActivityStateChange;
                        }
                    }
                }
            }
        }
    }
    protected virtual void OnDestroy()
    {
        Item.OnItemClicked -= HandleOnItemClicked;
        this.DeregisterBlueprintControllerEvent();
        if (mResLabs != null)
        {
            for (int i = 0; i < mResLabs.Count; i++)
            {
                mResLabs[i].OnActivityStateChange -= OnResearchLabActivityStateChange;
            }
        }
    }

    /// <summary>
    /// The blueprint is looked up by context, and no subscription is made when none is found.
    /// </summary>
    private void RegisterBlueprintControllerEvent(string context)
    {
        mCurBlueprintController = Singleton<RootView>.Inst.BaseControl.GetBlueprint(context);
        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete += this.OnBlueprintCompleted;
        }
    }

    private void DeregisterBlueprintControllerEvent()
    {
        if (mCurBlueprintController != null)
        {
            mCurBlueprintController.OnBlueprintComplete -= this.OnBlueprintCompleted;
        }
    }

    private void OnBlueprintCompleted(string type)
    {
        OnItemRefresh();
    }

    void HandleOnItemClicked(Item item, ItemSlot slot)
    {
        // A null slot means the click came from the list rather than from a slot, and only then
        // are the buttons moved.
        if (slot == null)
        {// from item Sceller.
            RefreshResearchButton(item);
            RefreshBlueprintButton(item);
        }
        this.DeregisterBlueprintControllerEvent();
        string curContext = item.mContextPath.FullContextPath;
        // Every "objects." in the path becomes "BLU_"; for example, "objects.x" becomes "BLU_x",
        // which is then used to look up the blueprint.
        curContext = curContext.Replace("objects.", "BLU_");
        this.RegisterBlueprintControllerEvent(curContext);
    }

    void OnResearchLabActivityStateChange(string value)
    {
        // Only the "research" state triggers a refresh.
        if (value == "research")
        {
            OnItemRefresh();
        }
    }

    void RefreshResearchButton(Item listItem)
    {
        if (mResearchButton == null)
        {// no research button....must be research screen or a blank one.
            return;
        }
        // Items that are not ItemSlotTypeByContext leave the button exactly as it was.
        ItemSlotTypeByContext item = listItem as ItemSlotTypeByContext;
        if (item != null)
        {
            mResearchButtonPath.Path = item.ResearchContext;
            mResearchButtonLabel.SetText(item.ResearchButtonText);
            // The button is shown only for researchable items that are not blueprints.
            if (item.ItemResearchState != ItemSlotTypeByContext.ResearchState.NotResearchable && item.IsBlueprint == false)
            {
                NGUITools.SetActive(mResearchButton.gameObject, true);
                Vector3 pos = item.transform.localPosition;
                pos.x += 5;
                // The button is placed 5 to the right of the item and half a cell plus 10 below
                // it; with a cellHeight of 100, y drops by 60.
                pos.y -= mLayoutGrid.cellHeight / 2 + 10;
                mResearchButton.transform.localPosition = pos;
            }
            else
            {
                NGUITools.SetActive(mResearchButton.gameObject, false);
            }
        }
    }

    void RefreshBlueprintButton(Item listItem)
    {
        if (mBlueprintButton == null)
        {
            return;
        }
        ItemSlotTypeByContext item = listItem as ItemSlotTypeByContext;

        if (item != null)
        {
            mBlueprintButtonPath.Path = item.ResearchContext;
            mBlueprintButtonLabel.SetText("[/s.purchase:U]");

            // This is the opposite case from the research button: it is shown only for
            // researchable items that are blueprints, using the same offset.
            if (item.ItemResearchState != ItemSlotTypeByContext.ResearchState.NotResearchable && item.IsBlueprint == true)
            {
                NGUITools.SetActive(mBlueprintButton.gameObject, true);
                Vector3 pos = item.transform.localPosition;
                pos.x += 5;
                pos.y -= mLayoutGrid.cellHeight / 2 + 10;
                mBlueprintButton.transform.localPosition = pos;
            }
            else
            {
                NGUITools.SetActive(mBlueprintButton.gameObject, false);
            }
        }
    }

    /// <summary>
    /// Replaces the whole list; with selectdefault set, the first item is selected once at least
    /// one exists.
    /// </summary>
    public void SpawnItemList(BaseObjectController[] items, UnityEngine.GameObject prefab, string currentCategory, bool selectdefault)
    {
        mCurrentCategory = currentCategory;
        if (mItems == null)
        {
            mItems = new List<Item>();
        }
        else
        {
            // Old items are destroyed before the new ones are added.
            RemoveAllItems();
        }

        if (mDialogManager != null)
        {
            mItemDepth = NGUITools.CalculateNextDepth(mDialogManager.gameObject);
        }
        else
        {
            mItemDepth = NGUITools.CalculateNextDepth(mLayoutGrid.gameObject);
        }
        for (int i = 0; i < items.Length; i++)
        {
            AddItem(items[i], prefab);
        }
        if (mItems.Count > 0 && selectdefault == true)
        {
            SelectItem(0);
        }
    }

    public void SpawnItemList(string[] items, UnityEngine.GameObject prefab, string currentCategory, bool selectdefault)
    {
        mCurrentCategory = currentCategory;
        if (mItems == null)
        {
            mItems = new List<Item>();
        }
        else
        {
            RemoveAllItems();
        }

        if (mDialogManager != null)
        {
            mItemDepth = NGUITools.CalculateNextDepth(mDialogManager.gameObject);
        }
        else
        {
            mItemDepth = NGUITools.CalculateNextDepth(mLayoutGrid.gameObject);
        }
        for (int i = 0; i < items.Length; i++)
        {
            AddItem(items[i], prefab);
        }
        if (mItems.Count > 0 && selectdefault == true)
        {
            SelectItem(0);
        }
    }


    //////////////////////////////////////////////////////////
    // Updates all the items within the item scroller 
    // to change their state depent on the updated
    // slot
    //////////////////////////////////////////////////////////
    public void UpdateItemListStates(Item resItem = null)
    {
        if (mItems != null)
        {
            for (int i = 0; i < mItems.Count; i++)
            {
                // The item whose path matches resItem gets true and every other item gets false;
                // with a null resItem, every item gets false.
                if (resItem != null && resItem.mContextPath.Path == mItems[i].mContextPath.Path)
                {
                    mItems[i].UpdateState(true);
                }
                else
                {
                    mItems[i].UpdateState(false);
                }
            }
        }
    }

    void RemoveAllItems()
    {
        if (mItems != null)
        {
            //Remove old list.
            for (int i = mItems.Count - 1; i >= 0; i--)
            {
                Item v = mItems[i];
                v.OnDisposing -= OnItemDisposing;
                v.OnRefresh -= OnItemRefresh;
                mItems.Remove(v);
                NGUITools.Destroy(v.gameObject);
            }
        }
    }

    public void AddItem(BaseObjectController s, UnityEngine.GameObject prefab)
    {
        Item item = CreateItem(prefab);
        if (item != null)
        {
            // Init receives true as its last argument here, while the AddItemAndReturn variants
            // pass the caller's baseItem.
            item.Init(s, this, true);
            item.OnRefresh += OnItemRefresh;
        }
        mLayoutGrid.repositionNow = true;
    }

    public void AddItem(string s, UnityEngine.GameObject prefab)
    {
        Item item = CreateItem(prefab);
        if (item != null)
        {
            item.Init(s, this, true);
            item.OnRefresh += OnItemRefresh;
        }
        mLayoutGrid.repositionNow = true;
    }

    public Item AddItemAndReturn(BaseObjectController s, UnityEngine.GameObject prefab, Vector3 pos, bool baseItem)
    {
        // Unlike AddItem, these variants place the item at pos and do not ask the grid to
        // reposition.
        Item item = CreateItem(prefab);
        if (item != null)
        {
            item.Init(s, this, baseItem);
            item.OnRefresh += OnItemRefresh;
            item.transform.localPosition = pos;
            return item;
        }
        return null;
    }

    public Item AddItemAndReturn(string s, UnityEngine.GameObject prefab, Vector3 pos, bool baseItem)
    {
        Item item = CreateItem(prefab);
        if (item != null)
        {
            item.Init(s, this, baseItem);
            item.OnRefresh += OnItemRefresh;
            item.transform.localPosition = pos;
            return item;
        }
        return null;
    }

    Item CreateItem(UnityEngine.GameObject prefab)
    {
        // The instance is parented under the grid; a prefab without an Item leaves a child object
        // that is untracked, and null is returned.
        UnityEngine.GameObject goListObject = NGUITools.AddChild(mLayoutGrid.gameObject, prefab);
        Item item = goListObject.GetComponent<Item>();
        if (item != null)
        {
            // Adding the item to the list and attaching the handlers happen here, so every created
            // item is tracked until it disposes or is removed.
            mItems.Add(item);
            item.OnDisposing += OnItemDisposing;
            item.OnRefresh += OnItemRefresh;
            NGUITools.AdjustDepth(goListObject, mItemDepth);
            return item;
        }
        return null;
    }

    void OnItemDisposing(Item itemToDispose)
    {
        itemToDispose.OnDisposing -= OnItemDisposing;
        itemToDispose.OnRefresh -= OnItemRefresh;
        mItems.Remove(itemToDispose);
        mLayoutGrid.repositionNow = true;
        // The layout is redone at once only while the grid is active in the hierarchy; otherwise
        // the repositionNow flag stays set for later.
        if (mLayoutGrid.gameObject.activeInHierarchy == true)
        {
            mLayoutGrid.Reposition();
        }
        if (OnListChanged != null)
        {
            OnListChanged(true);
        }
    }

    void OnItemRefresh()
    {
        // Every item refreshes its state, and the buttons follow whichever items report themselves
        // as selected.
        for (int i = 0; i < mItems.Count; i++)
        {
            mItems[i].RefreshItemState();
            if (mItems[i].Selected == true)
            {
                RefreshResearchButton(mItems[i]);
                RefreshBlueprintButton(mItems[i]);
            }
        }
    }

    /// <summary>
    /// Drops the item from the list without destroying it or detaching its handlers;
    /// ItemSlot.PlaceItemInSlot calls this through the item's manager when the item moves into a
    /// slot.
    /// </summary>
    public void RemoveItemFromItemList(Item it)
    {
        if (mItems != null)
        {
            mItems.Remove(it);
        }
    }

    public void SelectItem(int index)
    {
        // An index outside the list is ignored.
        if (mItems != null && index < mItems.Count && index >= 0)
        {
            mItems[index].OnSelectItemSelected();
        }
    }

    public Item FindItemInScroller(string contextPath)
    {
        // A leading slash is removed before comparing; for example, "/a.b" matches an item whose
        // path is "a.b".
        string path = contextPath.TrimStart('/');

        for (int i = 0; i < mItems.Count; ++i)
        {
            if (mItems[i] != null && mItems[i].mContextPath.Path == path)
            {
                return mItems[i];
            }
        }
        return null;
    }

    public void SelectItem(Item item)
    {
        item.OnSelectItemSelected();
    }

    public void ItemScrollToPos(UnityEngine.GameObject item)
    {
        // Nothing happens without a ScrollToPosition, even though only the selection is changed
        // here.
        if (mScollToPos != null && item != null)
        {
            SetCenteredObject(item);
        }
    }

    public void SetCenteredObject(UnityEngine.GameObject obj)
    {
        // The previous selection is always cleared first. A null obj therefore leaves nothing
        // selected, but the old reference is kept.
        if (mCurrentSelectedItem != null)
        {
            mCurrentSelectedItem.Select(false);
        }
        if (obj == null)
        {
            return;
        }

        mCurrentSelectedItem = obj.GetComponent<SelectableMonoObject>();
        // An object without a SelectableMonoObject clears the reference and raises no event.
        if (mCurrentSelectedItem != null)
        {
            mCurrentSelectedItem.Select(true);
            if (OnItemSelected != null)
            {
                OnItemSelected(mCurrentSelectedItem);
            }
        }
    }
}
