// Stand-in for NGUI's UITable: lays its children out in columns sized by the widgets they hold, with padding;
// plus the game's sortAscending.
using System.Collections.Generic;
using UnityEngine;

public class UITable : MonoBehaviour
{
	public delegate void OnReposition();

	public enum Direction
	{
		Down,
		Up,
	}

	public int columns = 0;
	public Direction direction = Direction.Down;
	public bool sorted = false;
	public bool hideInactive = true;
	public Vector2 padding = Vector2.zero;
	public OnReposition onReposition;

	// The game's addition: sorted tables order by name descending unless this is set.
	public bool sortAscending = false;

	private readonly List<Transform> mChildren = new List<Transform>();
	private bool mReposition;
	private bool mStarted;

	// Set to lay the children out on the next Update.
	public bool repositionNow
	{
		set
		{
			if (value)
			{
				mReposition = true;
				enabled = true;
			}
		}
	}

	// The children laid out (collected again when empty): active ones only when hideInactive, ordered by name when sorted.
	public List<Transform> children
	{
		get
		{
			if (mChildren.Count == 0)
			{
				Transform myTrans = transform;
				for (int i = 0; i < myTrans.childCount; ++i)
				{
					Transform t = myTrans.GetChild(i);
					if (t != null && t.gameObject != null && (!hideInactive || t.gameObject.activeSelf))
					{
						mChildren.Add(t);
					}
				}
				if (sorted)
				{
					if (sortAscending)
					{
						mChildren.Sort(delegate(Transform a, Transform b) { return string.CompareOrdinal(a.name, b.name); });
					}
					else
					{
						mChildren.Sort(delegate(Transform a, Transform b) { return string.CompareOrdinal(b.name, a.name); });
					}
				}
			}
			return mChildren;
		}
	}

	// Each column is as wide as its widest child and each row as tall as its tallest; children sit at their cell's top-left.
	public void Reposition()
	{
		mReposition = false;
		mChildren.Clear();
		List<Transform> list = children;
		int count = list.Count;
		int cols = columns > 0 ? columns : count;
		int rows = columns > 0 ? (count + columns - 1) / columns : 1;
		Bounds[] bounds = new Bounds[count];
		float[] colWidth = new float[Mathf.Max(cols, 1)];
		float[] rowHeight = new float[Mathf.Max(rows, 1)];
		for (int i = 0; i < count; ++i)
		{
			Bounds b = NGUIMath.CalculateRelativeWidgetBounds(list[i], !hideInactive);
			Vector3 scale = list[i].localScale;
			b = new Bounds(Vector3.Scale(b.center, scale), Vector3.Scale(b.size, scale));
			bounds[i] = b;
			colWidth[i % cols] = Mathf.Max(colWidth[i % cols], b.size.x);
			rowHeight[i / cols] = Mathf.Max(rowHeight[i / cols], b.size.y);
		}
		float xOffset = 0f;
		float yOffset = 0f;
		for (int i = 0; i < count; ++i)
		{
			int col = i % cols;
			Transform t = list[i];
			Bounds b = bounds[i];
			Vector3 pos = t.localPosition;
			pos.x = xOffset + padding.x - b.min.x;
			if (direction == Direction.Down)
			{
				pos.y = -(yOffset + padding.y) - b.max.y;
			}
			else
			{
				pos.y = yOffset + padding.y - b.min.y;
			}
			t.localPosition = pos;
			xOffset += colWidth[col] + padding.x * 2f;
			if (col == cols - 1)
			{
				xOffset = 0f;
				yOffset += rowHeight[i / cols] + padding.y * 2f;
			}
		}
		if (onReposition != null)
		{
			onReposition();
		}
	}

	public void UpdateNow()
	{
		Reposition();
	}

	protected virtual void Start()
	{
		mStarted = true;
		Reposition();
	}

	protected virtual void Update()
	{
		if (mReposition && mStarted)
		{
			Reposition();
		}
	}
}
