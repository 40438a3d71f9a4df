// Stand-in for NGUI's UIDragDropRoot: marks the object that dragged items are re-parented to while dragged.
using UnityEngine;

public class UIDragDropRoot : MonoBehaviour
{
	public static Transform root;

	protected virtual void OnEnable()
	{
		root = transform;
	}

	protected virtual void OnDisable()
	{
		if (root == transform)
		{
			root = null;
		}
	}
}
