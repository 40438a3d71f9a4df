using UnityEngine;
using System;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;

/// <summary>
/// <see cref="MonoBehaviour"/> script that controls row <see cref="GameObject"/>.
/// </summary>
[RequireComponent(typeof(ContextPathComponent))]
public class LeaderboardRowController : MonoBehaviour
{
	#region Serialized scene references

	[SerializeField]
	private UIDragScrollView[] DragScrollViewComponents;

	#endregion Serialized scene references

	#region Fields
	
	private ContextPathComponent mPathComponent;

	private string mLastPath;

	private Context mLastContext;

	#endregion Fields

	#region Properties

	/// <summary>
	/// Gets a <see cref="Context"/> instance that represents this row.
	/// </summary>
	public Context CurrentContext
	{
		get
		{
			if (mPathComponent == null)
			{
				// Looked up lazily on first read; RequireComponent means the component should be
				// present, which the assert below checks.
				mPathComponent = GetComponent<ContextPathComponent>();
			}

			DebugUtils.Assert(mPathComponent != null);

			var currentPath = mPathComponent.FullContextPath;

			if(mLastPath != currentPath)
			{
				mLastContext = Context.Root.Get(currentPath);
			}

			return mLastContext;
		}
	}
	#endregion Properties

	#region Events

	/// <summary>
	/// The event occurs when row's locate button has been clicked.
	/// </summary>
	public event Action<LeaderboardRowController> OnLocate;
	
	/// <summary>
	/// The event occurs when row's brag button has been clicked.
	/// </summary>
	public event Action<LeaderboardRowController> OnBrag;
	
	/// <summary>
	/// The event occurs when row's info button has been clicked.
	/// </summary>
	public event Action<LeaderboardRowController> OnInfo;

	#endregion Events

	#region Methods

	/// <summary>
	/// Initializes this instance of <see cref="LeaderboardRowController"/>.
	/// </summary>
	public void Init(UIScrollView scrollView)
	{
		// Init also tolerates an unassigned array and skips null elements, so rows without drag
		// areas still initialise.
		if (DragScrollViewComponents != null)
		{
			var count = DragScrollViewComponents.Length; for (var i = 0; i < count; i++)
			{
				var item = DragScrollViewComponents[i]; if (item != null)
				{
					// Points each drag area at the list's scroll view, so that dragging on the row
					// scrolls the list.
					item.scrollView = scrollView;
				}
			}
		}
	}

	/// <summary>
	/// Handles the row's locate button click event.
	/// </summary>
	public void OnLocateButtonClick()
	{
		// Raising an event with no subscribers would throw a NullReferenceException, so the click
		// is ignored until something subscribes.
		if (OnLocate != null)
		{
			OnLocate(this);
		}
	}

	/// <summary>
	/// Handles the row's brag button click event.
	/// </summary>
	public void OnBragButtonClick()
	{
		if (OnBrag != null)
		{
			OnBrag(this);
		}
	}

	/// <summary>
	/// Handles the row's info button click event.
	/// </summary>
	public void OnInfoButtonClick()
	{
		if (OnInfo != null)
		{
			OnInfo(this);
		}
	}
	#endregion Methods
}
