/*
 * Shows a vertical list of label rows borrowed from the children of PoolObject. SetLabel takes a
 * pooled row unless the same label and context are already shown, and Sort stacks the rows
 * downward and sets the container height. A refresh calls MarkRowsAsDirty first, then SetLabel for
 * every wanted value, which unmarks the rows it finds already shown. CleanDirtyRows then returns
 * the rows still marked to the pool.
 */
using UnityEngine;
using System.Collections.Generic;
using Lib.Engine.Components;

namespace Game.UIControllers.ContextMenu.Components
{
    public class ContextMenuInfoPanel : ContextMenuPanel
    {
        public GameObject PoolObject;
        public int TopPadding = 0;
        public int BottomPadding = 0;
        public int InnerPadding = 0;

        private UIWidget ContainerWidget;
        private List<GameObject> mVisibleListItems = new List<GameObject>();
        /// <summary>
        /// Rows pending removal during a refresh, filled by MarkRowsAsDirty.
        /// </summary>
        private List<GameObject> mItemsToRemove = new List<GameObject>();

        public override void Init()
        {
			base.Init();
            mVisibleListItems = new List<GameObject>();
            ContainerWidget = GetComponent<UIWidget>();
            ContainerWidget.height = 0;
        }

        private bool ValueCurrentlyDisplayed(string label, string context)
        {
            int count = mVisibleListItems.Count;
            GameObject item;
            ContextLabelComponent labelComp;
            ContextPathComponent pathComp;
            for (int i = 0; i < count; ++i)
            {
                item = mVisibleListItems[i];
                labelComp = item.GetComponent<ContextLabelComponent>();
                pathComp = item.GetComponent<ContextPathComponent>();
                if (labelComp.GetText() == label)
                {
                    // Null and empty contexts count as equal.
                    if ((string.IsNullOrEmpty(pathComp.Path) && string.IsNullOrEmpty(context))
                        || pathComp.Path == context)
                    {
                        // A row seen again is spared from the next CleanDirtyRows.
                        mItemsToRemove.Remove(item);
                        return true;
                    }
                }
            }
            return false;
        }

        public override void SetLabel(string value, bool isDynamic, string context)
        {
            // When the pool is empty, the label is silently dropped.
            if (!ValueCurrentlyDisplayed(value, context) && PoolObject.transform.childCount > 0)
            {
                GameObject item = PoolObject.transform.GetChild(0).gameObject;
                NGUITools.SetActive(item, false);
                item.ReparentAndUpdateContext(gameObject);

                ContextPathComponent pathComp = item.GetComponent<ContextPathComponent>();
                ContextLabelComponent labelComp = item.GetComponent<ContextLabelComponent>();
                if (labelComp)
                {
                    labelComp.SetDynamicBind(isDynamic);
                    labelComp.SetText(value);
                    // Pooled rows come back with an empty path, so an empty context leaves them
                    // without one.
                    if (!string.IsNullOrEmpty(context))
                        pathComp.Path = context;
                }
                mVisibleListItems.Add(item);
                
                Sort();
            }
        }

        public override void Sort()
        {
            ContainerWidget.height = 0;
            int count = mVisibleListItems.Count;
            Vector3 pos;
            for (int i = 0; i < count; ++i)
            {
                // Trace with TopPadding 5, BottomPadding 2, InnerPadding 4 and rows 20 and 30
                // high: row one goes to y -3 and the height becomes 24, then row two goes to y -27
                // and the height ends at 58. BottomPadding cancels out of the total, which is each
                // row's height truncated to an int plus InnerPadding, and it only shifts the rows
                // upward.
                ContainerWidget.height -= BottomPadding;
                pos = Vector3.zero;
                pos.y = -ContainerWidget.height - TopPadding;
                mVisibleListItems[i].transform.localPosition = pos;
                ContainerWidget.height += (int)NGUIMath.CalculateRelativeWidgetBounds(mVisibleListItems[i].transform, true).size.y + InnerPadding;
                ContainerWidget.height += BottomPadding;
            }
        }

        public void MarkRowsAsDirty()
        {
            // Copies the list, so later removals from the visible list do not change the marked
            // set.
            mItemsToRemove = new List<GameObject>(mVisibleListItems);
        }

        public void CleanDirtyRows()
        {
            for (int i = 0; i < mItemsToRemove.Count; ++i)
            {
                // Rows that were already cleared some other way are skipped.
                if (mVisibleListItems.Contains(mItemsToRemove[i]))
                    ClearSpecificItem(mItemsToRemove[i]);
            }
            mItemsToRemove.Clear();
            Sort();
        }

        public override void Clear()
        {
            LightClear();
            base.Clear();
        }

        public override void LightClear()
        {
            // Each ClearSpecificItem moves child 0 into the pool, so the count drops until every
            // child, listed or not, has been returned.
            while (transform.childCount > 0)
            {
                ClearSpecificItem(0);
            }
            mVisibleListItems.Clear();
            ContainerWidget.height = 0;
            NGUITools.MarkParentAsChanged(gameObject);
        }

        public void ClearSpecificItem(int index)
        {
            GameObject obj = transform.GetChild(index).gameObject;
            ClearSpecificItem(obj);
        }

        public void ClearSpecificItem(GameObject obj)
        {
            // The row is reset and reparented before Sort reflows the rest, so Sort runs once for
            // each removed row.
            mVisibleListItems.Remove(obj);
            ContextLabelComponent labelComp = obj.GetComponent<ContextLabelComponent>();
            labelComp.SetDynamicBind(false);
            labelComp.SetText(string.Empty);

            ContextPathComponent pathComp = obj.GetComponent<ContextPathComponent>();
            pathComp.Path = string.Empty;
            
            obj.ReparentAndUpdateContext(PoolObject);
            
            Sort();
        }

        public override int GetHeight()
        {
            return ContainerWidget.height;
        }
    }
}
