// Stand-in for NGUI's SpringPanel: eases a scroll view's panel to a target local position, keeping its clip region in place.
using UnityEngine;

public class SpringPanel : MonoBehaviour
{
	public delegate void OnFinished();

	public Vector3 target = Vector3.zero;
	public float strength = 10f;
	public OnFinished onFinished;

	private UIPanel mPanel;
	private UIScrollView mDrag;

	// Starts (or retargets) the spring on go; the returned spring's onFinished runs when it arrives.
	public static SpringPanel Begin(GameObject go, Vector3 pos, float strength)
	{
		SpringPanel sp = go.GetComponent<SpringPanel>();
		if (sp == null)
		{
			sp = go.AddComponent<SpringPanel>();
		}
		sp.target = pos;
		sp.strength = strength;
		sp.onFinished = null;
		sp.enabled = true;
		return sp;
	}

	protected virtual void Start()
	{
		mPanel = GetComponent<UIPanel>();
		mDrag = GetComponent<UIScrollView>();
	}

	// Exponential approach: each frame covers 1 - e^(-strength * dt) of the remaining distance; snaps when close.
	protected virtual void Update()
	{
		Transform trans = transform;
		Vector3 before = trans.localPosition;
		float t = 1f - Mathf.Exp(-strength * Time.deltaTime);
		Vector3 after = Vector3.Lerp(before, target, t);
		bool done = (after - target).sqrMagnitude < 0.01f;
		if (done)
		{
			after = target;
		}
		Vector3 delta = after - before;
		trans.localPosition = after;
		if (mPanel != null)
		{
			Vector2 co = mPanel.clipOffset;
			co.x -= delta.x;
			co.y -= delta.y;
			mPanel.clipOffset = co;
		}
		if (mDrag != null)
		{
			mDrag.UpdateScrollbars(false);
		}
		if (done)
		{
			enabled = false;
			if (onFinished != null)
			{
				onFinished();
			}
		}
	}
}
