// Stand-in for NGUI's UIStretch (legacy): sizes its widget to a container widget (or the screen) times relativeSize.
using UnityEngine;

public class UIStretch : MonoBehaviour
{
	public enum Style
	{
		None,
		Horizontal,
		Vertical,
		Both,
	}

	public GameObject container;
	public Style style = Style.None;
	public bool runOnlyOnce = true;
	public Vector2 relativeSize = Vector2.one;

	protected virtual void Update()
	{
		UpdateNow();
		if (runOnlyOnce)
		{
			enabled = false;
		}
	}

	// Stretches now: the widget's width and/or height become the container's times relativeSize.
	public void UpdateNow()
	{
		UIWidget widget = GetComponent<UIWidget>();
		if (widget == null || style == Style.None)
		{
			return;
		}
		float w;
		float h;
		UIWidget cw = container != null ? container.GetComponent<UIWidget>() : null;
		UIPanel cp = container != null ? container.GetComponent<UIPanel>() : null;
		if (cw != null)
		{
			w = cw.width;
			h = cw.height;
		}
		else if (cp != null)
		{
			Vector2 size = cp.GetViewSize();
			w = size.x;
			h = size.y;
		}
		else
		{
			float adj = UIRoot.GetPixelSizeAdjustment(gameObject);
			w = Screen.width * adj;
			h = Screen.height * adj;
		}
		if (style == Style.Horizontal || style == Style.Both)
		{
			widget.width = Mathf.RoundToInt(w * relativeSize.x);
		}
		if (style == Style.Vertical || style == Style.Both)
		{
			widget.height = Mathf.RoundToInt(h * relativeSize.y);
		}
	}
}
