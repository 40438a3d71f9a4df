/*
 * Serializable pairing of a context menu button type with an integer position, set up in the
 * inspector.
 */
using UnityEngine;
using Game.UIControllers.Common.MultiStateButton;

namespace Game.UIControllers.ContextMenu.Components
{
	[System.Serializable]
	public class ContextButtonSlot
	{
		public ContextMenuController.ContextButton ButtonType;
		public int Position;
	}
}
