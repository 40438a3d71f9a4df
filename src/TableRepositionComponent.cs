/*
 * Delays a layout refresh by a few frames. Awake disables the component, and Reposition arms a
 * countdown of RepositionCount and enables it. Update counts down once per frame; at zero it
 * refreshes the tables, then enables and updates each stretch and anchor, and disables itself
 * again. With the default of 2 the refresh runs on the second Update, and a count of 0 or less
 * runs it on the first.
 */
using UnityEngine;
using Lib.Core.Logging;

public class TableRepositionComponent : MonoBehaviour
{
	private int mReposition = 0;

	[SerializeField]
	private UITable[] SortingTables;

	[SerializeField]
	private UIAnchor[] Anchors;

	[SerializeField]
	private UIStretch[] Stretches;

	[SerializeField]
	private int RepositionCount = 2;

	[ContextMenu("Trigger [RepositionCount] Frame Reposition")]
	public void Reposition()
	{
		mReposition = RepositionCount;
		enabled = true;
	}

	private void Awake()
	{
		enabled = false;
	}

	private void Update()
	{
		mReposition--;
		if (mReposition <= 0)
		{
			if (SortingTables != null)
			{
				foreach(UITable table in SortingTables)
				{
					table.UpdateNow();
				}
			}

			UpdatePositionAndDisplay();

			enabled = false;
		}
	}

	private void UpdatePositionAndDisplay()
	{
		if (Stretches != null)
		{
			foreach (UIStretch stretch in Stretches)
			{
				stretch.enabled = true;
				stretch.UpdateNow();
			}
		}

		if(Anchors != null)
		{
			foreach(UIAnchor anchor in Anchors)
			{
				anchor.enabled = true;
				anchor.UpdateNow();
			}
		}
	}
}
