/*
 * References to one stat row's text label and background sprite, filled in by StatsList.
 */
using Lib.Engine.Components;
using UnityEngine;

namespace Game.UIControllers.Common
{

	public class StatsListItem : MonoBehaviour
	{
		public ContextLabelComponent mStatInfo;
		public UISprite mStatBackground;
	}
}
