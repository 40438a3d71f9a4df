/*
 * Represents one visual state of a fleet tab, where Show activates its GameObject, Hide clears the
 * selection and then deactivates it, and Select toggles the SelectedSprite highlight.
 */
using System;
using Lib.Engine.Script;
using UnityEngine;

namespace Game.UIControllers.FleetTabs.Components
{    
	public class FleetTabStyle : MonoBehaviour
	{		        
        public String StateName;        
        public UISprite SelectedSprite;
        
		public void Show()
		{      
            NGUITools.SetActive(gameObject, true);
        }
        
        /// <summary>
        /// Clearing the selection first means the style starts unselected when shown again.
        /// </summary>
        public void Hide()
		{
            Select(false);
            NGUITools.SetActive(gameObject, false);
        }
        
        public void Select(bool value)
		{
            NGUITools.SetActive(SelectedSprite.gameObject, value);
        }
	}
}
