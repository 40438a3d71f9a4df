/*
 * Describes one TBar category: its name, an icon context, its tab group, and the item controllers
 * and item context strings filed under it. Both item lists are created on first add; adding allows
 * duplicates and removing takes out the first match. Adding a context string with a level raises
 * the icon context to the highest level seen.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Game.Controllers.Base;

namespace Game.UIControllers.TBar.Components
{/// <summary>
 /// Used to initialize a category for the TBar
 /// </summary>
    public class GenericCategory : TaldevexObject
    {
        private List<BaseObjectController> mItemContexts;
        private List<string> mItemContextStrings;

        private string mCategory;
        private string mIconContext;
        
        private TBarHelper.CATEGORY_FILTERS mTabGroup;
        private int mMaxItemLevel = 0;

        public string Category
        { 
            get { return mCategory; }
        }

        public string IconContext
        {
            get { return mIconContext; }
        }

        public BaseObjectController[] ItemControllers
        {
            // Returns a new array copy, or null if nothing was ever added, so callers must handle
            // null rather than an empty array.
            get { return mItemContexts == null ? null : mItemContexts.ToArray(); }
        }

        public string[] ItemContexts
        {
            get { return mItemContextStrings == null ? null : mItemContextStrings.ToArray(); }
        }

        public TBarHelper.CATEGORY_FILTERS TabGroup
        {
            get { return mTabGroup; }
            set { mTabGroup = value; }
        }

        public void Init(string category)
        {
            mCategory = category;
        }
        public void Init(string category, string iconContext)
        {
            mCategory = category;
            mIconContext = iconContext;
        }

        public void AddItemContext(BaseObjectController s)
        {
            if (mItemContexts == null) mItemContexts = new List<BaseObjectController>();
                mItemContexts.Add(s);
        }

        public void AddItemContextString(string s)
        {
            if (mItemContextStrings == null) mItemContextStrings = new List<string>();
            mItemContextStrings.Add(s);
        }

        public bool ItemContextExist(string s)
        {
            // Membership test through List.Contains, false when the list was never created.
            return mItemContextStrings != null && mItemContextStrings.Contains(s);
        }

        public bool ItemContextExist(BaseObjectController s)
        {
            return mItemContexts != null && mItemContexts.Contains(s);
        }
        public void AddItemContextString(string s, int level)
        {
            AddItemContextString(s);
            if (level > mMaxItemLevel)
            {
                mMaxItemLevel = level;
                // Only a strictly higher level updates the icon. Category "Turret" given levels 2
                // then 3 ends with "objects.Turret_03", and a later level 1 changes nothing. The
                // "_0" is fixed, so level 12 gives "_012".
                mIconContext = "objects." + mCategory + "_0" + level;
            }
        }
        public void RemoveItemContext(BaseObjectController s)
        {
            if (mItemContexts != null) mItemContexts.Remove(s);
        }

        public void RemoveItemContextString(string s)
        {
            if (mItemContextStrings != null) mItemContextStrings.Remove(s);
        }
    }
}
