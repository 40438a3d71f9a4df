// Stand-in for NGUI's UICamera: the UI event camera; sends NGUI messages (OnClick, OnPress...) to objects, and the game's UI input lock.
using System.Collections.Generic;
using UnityEngine;

public class UICamera : MonoBehaviour
{
	public delegate void OnScreenResize();

	public static List<UICamera> list = new List<UICamera>();

	public static OnScreenResize onScreenResize;

	// The object that receives a copy of every event sent to any object.
	public static GameObject genericEventHandler;

	public static Vector2 lastTouchPosition = Vector2.zero;
	public static RaycastHit lastHit;

	// -1 left mouse, -2 right mouse, -3 middle mouse, 0 and up touches.
	public static int currentTouchID = -1;

	private static Camera mCurrentCamera;

	// The game's input lock: everything, or everything but the lock objects; required parents confine input to their subtrees.
	private static bool mLockUIInput;
	private static readonly List<GameObject> mInputLockObjects = new List<GameObject>();
	private static readonly List<GameObject> mRequiredParents = new List<GameObject>();

	private int mWidth;
	private int mHeight;

	public Camera cachedCamera
	{
		get { return GetComponent<Camera>(); }
	}

	// The camera of the first UI event camera.
	public static Camera mainCamera
	{
		get
		{
			foreach (UICamera uc in list)
			{
				if (uc != null && uc.enabled && uc.cachedCamera != null)
				{
					return uc.cachedCamera;
				}
			}
			return null;
		}
	}

	// The camera that the current event came through (the main UI camera outside events).
	public static Camera currentCamera
	{
		get { return mCurrentCamera != null ? mCurrentCamera : mainCamera; }
		set { mCurrentCamera = value; }
	}

	// True while a text input is selected (keyboard input goes to it).
	public static bool inputHasFocus
	{
		get { return UIInput.selection != null; }
	}

	public static bool LockUIInput
	{
		get { return mLockUIInput; }
		set { mLockUIInput = value; }
	}

	public static void AddInputLockObject(GameObject go)
	{
		if (go != null && !mInputLockObjects.Contains(go))
		{
			mInputLockObjects.Add(go);
		}
	}

	public static void RemoveInputLockObject(GameObject go)
	{
		mInputLockObjects.Remove(go);
	}

	public static void AddLockInputRequiredParent(GameObject go)
	{
		if (go != null && !mRequiredParents.Contains(go))
		{
			mRequiredParents.Add(go);
		}
	}

	public static void RemoveLockInputRequiredParent(GameObject go)
	{
		mRequiredParents.Remove(go);
	}

	public static void ClearAllLockData()
	{
		mLockUIInput = false;
		mInputLockObjects.Clear();
		mRequiredParents.Clear();
	}

	// Whether go may receive UI input now: not while all UI input is locked; only under a lock object while there are any;
	// only under a required parent while there are any.
	public static bool CanInteractWith(GameObject go)
	{
		if (go == null || mLockUIInput)
		{
			return false;
		}
		if (mInputLockObjects.Count > 0 && !IsUnderAny(go, mInputLockObjects))
		{
			return false;
		}
		if (mRequiredParents.Count > 0 && !IsUnderAny(go, mRequiredParents))
		{
			return false;
		}
		return true;
	}

	private static bool IsUnderAny(GameObject go, List<GameObject> roots)
	{
		for (Transform t = go.transform; t != null; t = t.parent)
		{
			for (int i = 0; i < roots.Count; ++i)
			{
				if (roots[i] != null && roots[i] == t.gameObject)
				{
					return true;
				}
			}
		}
		return false;
	}

	// Sends an NGUI event (OnClick, OnPress, OnSelect, OnHover, OnDrag...) to go and to the generic event handler,
	// unless the input lock keeps go from interacting.
	public static void Notify(GameObject go, string funcName, object obj)
	{
		if (go == null || !go.activeInHierarchy || !CanInteractWith(go))
		{
			return;
		}
		go.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
		if (genericEventHandler != null && genericEventHandler != go)
		{
			genericEventHandler.SendMessage(funcName, obj, SendMessageOptions.DontRequireReceiver);
		}
	}

	protected virtual void Awake()
	{
		list.Add(this);
		mWidth = Screen.width;
		mHeight = Screen.height;
	}

	protected virtual void OnDestroy()
	{
		list.Remove(this);
	}

	// Raises onScreenResize when the screen size changes. The first UI camera sends each press and release of a touch (the
	// mouse's button is the first finger) as NGUI does over no widget: OnPress(true) and OnPress(false) to the generic
	// event handler.
	protected virtual void Update()
	{
		if (list.Count > 0 && list[0] == this && genericEventHandler != null)
		{
			foreach (Touch touch in Input.touches)
			{
				if (touch.phase == TouchPhase.Began || touch.phase == TouchPhase.Ended)
				{
					genericEventHandler.SendMessage("OnPress", touch.phase == TouchPhase.Began, SendMessageOptions.DontRequireReceiver);
				}
			}
		}
		if (mWidth != Screen.width || mHeight != Screen.height)
		{
			mWidth = Screen.width;
			mHeight = Screen.height;
			if (onScreenResize != null)
			{
				onScreenResize();
			}
		}
	}
}
