/*
 * Manages the blueprint store's category list on top of SwitchCategoryManager by applying one
 * operation to every BlueprintCategory in mSwitchCategories: visibility filtering, collapsing,
 * tween setup, finalising switches and lookup. Each loop casts the dictionary values to
 * BlueprintCategory. The tab controller calls InitSwitches after adding switches and then
 * SelectSwitch. It later calls ToggleShowAllBlueprints, and SetTweenData before repositioning.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.ContextSwitch;
using Lib.Engine.GameData;
using Lib.Core.Utils;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
	public class BlueprintCategoryManager : SwitchCategoryManager
	{
		public UnityEngine.GameObject mSelectBlueprint;
		public UnityEngine.GameObject mDetails;
		
		/// <summary>
		/// If the select-blueprint panel is showing, it is swapped for the details panel before the
		/// base class handles the selection.
		/// </summary>
		public override void SelectCategory(int s, string selectedCategory)
		{
			if (mSelectBlueprint.activeSelf)
			{
				mSelectBlueprint.SetActive(false);
				mDetails.SetActive(true);
			}
			base.SelectCategory(s, selectedCategory);
		}
		
		/// <summary>
		/// A category whose ShowAllBlueprints reports no visible blueprint has its whole GameObject
		/// hidden. After the pass the base class is told loading is complete and the layout is
		/// repositioned.
		/// </summary>
		public void ToggleShowAllBlueprints( bool show )
		{
			if (mSwitchCategories != null)
			{
				foreach(var categoryPair in mSwitchCategories)
				{
					var cat = categoryPair.Value as BlueprintCategory;
					bool foundBP = cat.ShowAllBlueprints( show  );
					if(foundBP)
						cat.gameObject.SetActive( true );
					else
						cat.gameObject.SetActive( false );
				}
				
				DataLoadComplete();
				ExecuteReposition();
			}
		}
		
		public void ToggleCollapse()
		{
			if (mSwitchCategories != null)
			{
				foreach(var categoryPair in mSwitchCategories)
				{
					var cat = categoryPair.Value as BlueprintCategory;
			    	cat.mSwitchGroup.BackgroundWidget.gameObject.SetActive( true );
					// Every category's background is switched on, but Collapse is called again
					// only on categories currently marked Collapsed.
					if(cat.Collapsed)
					{
						cat.Collapse();
				    }
				}
			}
		}
		
		public void SetTweenData()
		{
			if (mSwitchCategories != null)
			{
				foreach(var categoryPair in mSwitchCategories)
				{
					var cat = categoryPair.Value as BlueprintCategory;
					cat.InitTweenHeight();
				}
			}
		}
		
		public void SelectSwitch(string id)
		{
			if (mSwitchCategories != null)
			{
				foreach(var categoryPair in mSwitchCategories)
				{
					var cat = categoryPair.Value as BlueprintCategory;
					// The id is looked up in every category, and each category that holds it
					// triggers SelectCategory with that blueprint's Index and Category.
					var bp = cat.GetSwitchById( id ) as Blueprint;
					if( bp != null )
					{					   
					    SelectCategory( bp.Index, bp.Category );
					}
				}
			}
		}
		
		public void InitSwitches()
		{
			if (mSwitchCategories != null)
			{
				foreach(var categoryPair in mSwitchCategories)
				{
					var cat = categoryPair.Value as BlueprintCategory;
					cat.mSwitchGroup.AllSwitchesAdded();
				}
			}
		}
		
		public override void SortCategories(SwitchCategory s, string context, string cat)
		{
			// The object name becomes the category text, then "0000", then the old name. For
			// example, cat "Event" on an object named "Cat" gives "Event0000Cat", so ordering by
			// name follows the category text first.
			s.gameObject.name = StringUtil.EmptyStringBuilder.Append(cat).Append("0000").Append(s.name).ToString();
		}
		   
		public Blueprint GetItemByName(string item)
		{
			foreach(var cat in mSwitchCategories)
			{
				// Switch keys carry the "objects." prefix, so a bare item "x" is searched as
				// "objects.x". The first category holding it wins, and null is returned when none
				// does.
				ContextSwitch sw = GetSwitch(cat.Key, StringUtil.EmptyStringBuilder.Append("objects." + item).ToString());
				if( sw != null )
				{
					return sw as Blueprint;
				}
			}
			return null;
		}
	}
}
