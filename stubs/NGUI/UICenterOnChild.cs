// Stand-in for NGUI's UICenterOnChild: springs the parent scroll view so that a chosen (or the nearest) child is in the view's centre.
using UnityEngine;

public class UICenterOnChild : MonoBehaviour
{
	public float springStrength = 8f;
	public SpringPanel.OnFinished onFinished;

	private UIScrollView mScrollView;
	private GameObject mCenteredObject;

	public GameObject centeredObject
	{
		get { return mCenteredObject; }
	}

	/// <summary>
	/// Recentring happens only on Start here; NGUI's version also hooks the scroll view's drag end
	/// to recentre after each drag.
	/// </summary>
	protected virtual void Start()
	{
		Recenter();
	}

	// Centres on the active child nearest to the view's centre.
	public void Recenter()
	{
		UIPanel panel = FindPanel();
		if (panel == null)
		{
			return;
		}
		Vector3 center = ViewCenterWorld(panel);
		Transform trans = transform;
		Transform closest = null;
		float min = float.MaxValue;
		for (int i = 0, imax = trans.childCount; i < imax; ++i)
		{
			Transform t = trans.GetChild(i);
			if (!t.gameObject.activeInHierarchy)
			{
				continue;
			}
			// Plain nearest child; NGUI also lets drag momentum pick the next one.
			float d = Vector3.SqrMagnitude(t.position - center);
			if (d < min)
			{
				min = d;
				closest = t;
			}
		}
		CenterOn(closest, panel, center);
	}

	public void CenterOn(Transform target)
	{
		UIPanel panel = FindPanel();
		if (panel != null)
		{
			CenterOn(target, panel, ViewCenterWorld(panel));
		}
	}

	private UIPanel FindPanel()
	{
		if (mScrollView == null)
		{
			mScrollView = NGUITools.FindInParents<UIScrollView>(gameObject);
		}
		return mScrollView != null ? mScrollView.panel : null;
	}

	private static Vector3 ViewCenterWorld(UIPanel panel)
	{
		Vector3[] c = panel.worldCorners;
		return (c[0] + c[2]) * 0.5f;
	}

	private void CenterOn(Transform target, UIPanel panel, Vector3 centerWorld)
	{
		mCenteredObject = target != null ? target.gameObject : null;
		if (target == null)
		{
			return;
		}
		Transform panelTrans = panel.cachedTransform;
		Vector3 offset = panelTrans.InverseTransformPoint(target.position) - panelTrans.InverseTransformPoint(centerWorld);
		if (!mScrollView.canMoveHorizontally)
		{
			offset.x = 0f;
		}
		if (!mScrollView.canMoveVertically)
		{
			offset.y = 0f;
		}
		offset.z = 0f;
		SpringPanel sp = SpringPanel.Begin(panel.gameObject, panelTrans.localPosition - offset, springStrength);
		sp.onFinished = onFinished;
	}
}
