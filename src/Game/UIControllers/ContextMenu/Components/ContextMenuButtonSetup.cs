/*
 * Turns an inspector list of button types and display names into a lookup of processed names, and
 * falls back to the enum member name for types that are not mapped.
 */
using Lib.Engine.GameData;
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Game.UIControllers.ContextMenu.Components
{
	public class ContextMenuButtonSetup : MonoBehaviour
	{
		[Serializable]
		public class ButtonStateName
		{
			public String DisplayName;
			public ContextMenuController.ContextButton ButtonType;
		}

		public List<ButtonStateName> IconLabelMap = new List<ButtonStateName>();
		private Dictionary<ContextMenuController.ContextButton, string> ButtonNames;

		public void Init()
		{
			ButtonNames = new Dictionary<ContextMenuController.ContextButton, string>();
			int count = IconLabelMap.Count;
			for (int i = 0; i < count; ++i)
			{
				// A repeated button type keeps its last name. The list is released afterward, so
				// Init must run once and before GetButtonName.
				ButtonNames[IconLabelMap[i].ButtonType] = Context.Root.Process(IconLabelMap[i].DisplayName);
			}
			IconLabelMap.Clear();
			IconLabelMap = null;
		}

		public string GetButtonName(ContextMenuController.ContextButton buttonType)
		{
			if (ButtonNames.ContainsKey(buttonType))
			{
				return ButtonNames[buttonType];
			}

			return buttonType.ToString();
		}
	}
}
