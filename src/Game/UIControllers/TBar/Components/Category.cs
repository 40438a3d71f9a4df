/*
 * Represents one T-bar category button whose data lives in a GenericCategory. A click raises the
 * static OnCategoryClicked with the item controllers, or, when that event has no subscriber or
 * there are no controllers, OnCategoryClickedContextStrings with the context strings. Because both
 * events are static, each subscriber hears clicks from every category. Select shows a glow only
 * while the category is selected.
 */
using UnityEngine;
using Lib.Engine.Components;
using Game.UIControllers.Common;
using Lib.Engine.GameData;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;

using Game.Controllers.Base;

namespace Game.UIControllers.TBar.Components
{
	public class Category : SelectableMonoObject
	{
		public delegate void CategoryClicked(BaseObjectController[] itemObjects, GameObject g, Category c, bool selectDefault);
		
		public static event CategoryClicked OnCategoryClicked;

		public delegate void CategoryClickedContexts(string[] itemObjects, GameObject g, Category c, bool selectDefault);

		public static event CategoryClickedContexts OnCategoryClickedContextStrings;		

		public UILabel mLabel;

		public UIButton mButton;	
		public ContextPathComponent mContextPath;

		public UISprite GlowEffect;

		private EventDelegate mButtonClick;

		/// <summary>
		/// Must be assigned before clicks or the item properties are used, since they read it
		/// without a null check.
		/// </summary>
		private GenericCategory mCategoryData; // The data portion of this object holding the controllers and contexts.

		public GenericCategory GenericCategory
		{
			get { return mCategoryData; }
			set { mCategoryData = value; }
		}
		
		public BaseObjectController[] ItemControllers
		{
			get
			{
				return mCategoryData.ItemControllers;
			}
		}

		public string[] ItemContexts
		{
			get
			{
				return mCategoryData.ItemContexts;
			}
		}
		
		public TBarHelper.CATEGORY_FILTERS TabGroup
		{
			get
			{
				return mCategoryData.TabGroup;
			}
		}
		
		private void Awake()
		{
			
			if(GlowEffect != null)
			{
				// The glow starts hidden until the category is selected.
				NGUITools.SetActive(GlowEffect.gameObject, false);
			}
		}
		
		
		private void Start()
		{
			// NGUI finds the handler by the name OnClick, so renaming that method breaks the
			// button.
			mButtonClick = new EventDelegate(this, "OnClick");			      
			mButton.onClick.Add(mButtonClick);			
		}
				
		private void OnDestroy()
		{
			// Removes the same delegate instance that Start added.
			mButton.onClick.Remove(mButtonClick);			
		}

		private void OnClick()
		{
			// A user click always asks listeners to select a default item, while SelectCategory
			// lets the caller choose.
			if (OnCategoryClicked != null && mCategoryData.ItemControllers != null)
			{
				OnCategoryClicked(mCategoryData.ItemControllers, gameObject, this, true);
			}
			else if (OnCategoryClickedContextStrings != null && mCategoryData.ItemContexts != null)
			{
				OnCategoryClickedContextStrings(mCategoryData.ItemContexts, gameObject, this, true);
			}	
		}

		public void SelectCategory(bool selectDefault)
		{
			if (OnCategoryClicked != null && mCategoryData.ItemControllers != null)
			{
				OnCategoryClicked(mCategoryData.ItemControllers, gameObject, this, selectDefault);
			}
			else if (OnCategoryClickedContextStrings != null && mCategoryData.ItemContexts != null)
			{
				OnCategoryClickedContextStrings(mCategoryData.ItemContexts, gameObject, this, selectDefault);
			}			
		}
		
		public virtual void updateContextPath()
		{
			mContextPath.Path = mCategoryData.IconContext;
		}
		
		
		public override void Select(bool select)
		{
			// Skips an unchanged selection, so the glow and base selection run only on real
			// changes.
			if(mSelected == select)
			{
				return;
			}
			
			if(GlowEffect != null)
			{
				NGUITools.SetActive(GlowEffect.gameObject, select);
			}
			
			base.Select(select);
		}
	}
}
