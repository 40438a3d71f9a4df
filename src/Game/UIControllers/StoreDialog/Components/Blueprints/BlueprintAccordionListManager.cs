using System.Text;
using Game.Controllers.Base;
using Game.UIControllers.Common.AccordionList;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
	/// <summary>
	/// Blueprint accordion list manager.  This class contains methods to simplify adding categories and/or items
	/// to the list.
	/// </summary>
	public class BlueprintAccordionListManager : AccordionListManager
    {
		#region Variables
		public GameObject mCategoryPrefab;
		#endregion

		#region Methods

		/// <summary>
		/// Adds a category to the accordion list.
		/// </summary>
		/// <param name="category">Category type.</param>
		/// <param name="context">Context path string to be used for the item to be added.</param>
		/// <param name="name">Name string to be used for the item to be added.</param>
		public void AddCategory(int category, string context, string name)
		{
			AccordionListItem newItem = AddListItem(mCategoryPrefab, context, name);

			// The object name is the category, then a fixed four-digit marker, then the display
			// name. Category 3 named "Walls" gives "30000Walls".
			StringBuilder sb = StringUtil.EmptyStringBuilder;
			sb.Append(category);
			sb.Append("0000");
			sb.Append(name);
			newItem.gameObject.name = sb.ToString();
		}

		/// <summary>
		/// Adds an item to the accordion list.
		/// </summary>
		/// <param name="category">Category type.</param>
		/// <param name="context">Context path string to be used for the item to be added.</param>
		/// <param name="name">Name string to be used for the item to be added.</param>
		/// <param name="controller">Controller.</param>
		public void AddBlueprint(int category, string context, string name, BlueprintController controller)
        {
			AccordionListItem newItem = AddListItem(context, name);
			
			// Without a controller the row is still added but its button is disabled. The filter
			// type is still initialised below.
			if (controller == null)
			{
				newItem.mMenuItemButton.ButtonEnabled = false;
			}
			else
			{
				(newItem as BlueprintAccordionListItem).Controller = controller;
			}

            (newItem as BlueprintAccordionListItem).InitFilterType();

            StringBuilder sb = StringUtil.EmptyStringBuilder;
			sb.Append(category);
			// Blueprint rows use "1000" where categories use "0000". A blueprint named "Walls" in
			// category 3 becomes "31000Walls".
			sb.Append("1000");
			sb.Append(name);
			newItem.gameObject.name = sb.ToString();
		}

		#endregion
	}
}
