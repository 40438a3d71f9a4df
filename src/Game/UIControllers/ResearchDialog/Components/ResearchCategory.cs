/*
 * Fills one research-dialog category tab. It points the context path at the category's icon
 * context. For Hull-tab categories, it also labels the tab with a localized hull-category string
 * read from that context's researchItem entry.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Profile;

using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.GameData;

namespace Game.UIControllers.ResearchDialog.Components
{
	public class ResearchCategory : TBar.Components.Category
	{
		private string mTypeCat = null;
		public ContextLabelComponent mContextLabel;
		
		public override void updateContextPath()
		{
			// Without a category or icon context, neither the path nor the label is touched.
			if(GenericCategory == null || GenericCategory.IconContext == null)
			{
				return;
			}
			
			mContextPath.Path = GenericCategory.IconContext;
	
			if(TabGroup == TBar.Components.TBarHelper.CATEGORY_FILTERS.Hull && mContextLabel != null){
				Context c = Context.Root.Get(GenericCategory.IconContext+".researchItem");
					
				string nodeCategory;
				// The label changes only when hullCategory is present and non-empty. For example,
				// "heavy" becomes the key "[/s.hull_category_heavy]".
				if(c.TryGetValue("hullCategory",out nodeCategory) && !string.IsNullOrEmpty(nodeCategory)){
					mContextLabel.SetText("[/s.hull_category_"+ nodeCategory +"]");
				}
			}
		}
	}
}
