// Stand-in for NGUI's UIRect: base of widgets and panels; four anchor points that place the rect against target transforms.
using System;
using UnityEngine;

public abstract class UIRect : MonoBehaviour
{
	[Serializable]
	public class AnchorPoint
	{
		public Transform target;
		public float relative = 0f;
		public int absolute = 0;

		public AnchorPoint()
		{
		}

		public AnchorPoint(float relative)
		{
			this.relative = relative;
		}

		public void Set(float relative, float absolute)
		{
			this.relative = relative;
			this.absolute = Mathf.FloorToInt(absolute + 0.5f);
		}
	}

	public enum AnchorUpdate
	{
		OnEnable,
		OnUpdate,
		OnStart,
	}

	public AnchorPoint leftAnchor = new AnchorPoint(0f);
	public AnchorPoint rightAnchor = new AnchorPoint(1f);
	public AnchorPoint bottomAnchor = new AnchorPoint(0f);
	public AnchorPoint topAnchor = new AnchorPoint(1f);
	public AnchorUpdate updateAnchors = AnchorUpdate.OnUpdate;

	private bool mAnchorsStarted;

	public Transform cachedTransform
	{
		get { return transform; }
	}

	public abstract float alpha { get; set; }

	// Corners in world space: bottom-left, top-left, top-right, bottom-right.
	public abstract Vector3[] worldCorners { get; }

	public bool isAnchored
	{
		get { return leftAnchor.target != null || rightAnchor.target != null || bottomAnchor.target != null || topAnchor.target != null; }
	}

	// Anchors all four sides to the whole of the target (stretching over it).
	public void SetAnchor(GameObject go)
	{
		Transform t = go != null ? go.transform : null;
		leftAnchor.target = t;
		rightAnchor.target = t;
		topAnchor.target = t;
		bottomAnchor.target = t;
		leftAnchor.Set(0f, 0f);
		rightAnchor.Set(1f, 0f);
		bottomAnchor.Set(0f, 0f);
		topAnchor.Set(1f, 0f);
		ResetAnchors();
		UpdateAnchors();
	}

	// Forget the previous anchoring pass, so that the next pass runs whatever the update mode.
	public void ResetAnchors()
	{
		mAnchorsStarted = false;
	}

	public void UpdateAnchors()
	{
		if (isAnchored)
		{
			OnAnchor();
		}
		mAnchorsStarted = true;
	}

	protected abstract void OnAnchor();

	public virtual void ParentHasChanged()
	{
	}

	// The side points of an anchor target in world space: its corners if it is a rect, else its position.
	protected static Vector3[] GetTargetCorners(AnchorPoint ap)
	{
		UIRect rect = ap.target.GetComponent<UIRect>();
		if (rect != null)
		{
			return rect.worldCorners;
		}
		Vector3 p = ap.target.position;
		return new Vector3[] { p, p, p, p };
	}

	protected virtual void OnEnable()
	{
		if (updateAnchors == AnchorUpdate.OnEnable)
		{
			UpdateAnchors();
		}
	}

	protected virtual void Start()
	{
		UpdateAnchors();
	}

	protected virtual void Update()
	{
		if (updateAnchors == AnchorUpdate.OnUpdate || !mAnchorsStarted)
		{
			UpdateAnchors();
		}
	}
}
