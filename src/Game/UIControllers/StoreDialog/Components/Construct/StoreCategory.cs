/*
 * Wraps an optional category heading label: Label reads and writes its text, giving an empty
 * string and ignoring writes when no label is assigned.
 */
using UnityEngine;
using Lib.Engine.GameData;

namespace Game.UIControllers.StoreDialog.Components.Construct
{
	public class StoreCategory : MonoBehaviour
	{
		public UILabel CategoryLabel;

		public string Label
		{
			get
			{
				if(CategoryLabel != null)
				{
					return CategoryLabel.text;
				}

				return string.Empty;
			}

			set
			{
				if(CategoryLabel != null)
				{
					CategoryLabel.text = value;
				}
			}
		}

		private void Start()
		{
			
		}

		public void Reposition()
		{
		}
	}
}
