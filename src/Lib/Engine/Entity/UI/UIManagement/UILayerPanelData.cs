using System;
using UnityEngine;

namespace Lib.Engine.Entity.UI.UIManagement
{
	/// <summary>
	/// One entry of the Game component's UILayers: the NGUI panel under which the dialogs of the named layer are placed.
	/// </summary>
	[Serializable]
	public class UILayerPanelData
	{
		public string Name;
		public UIPanel Panel;
	}
}
