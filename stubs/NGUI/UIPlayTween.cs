// Stand-in for NGUI's UIPlayTween: plays the tweens of a target object (of one tween group, optionally its children's too).
using System.Collections.Generic;
using AnimationOrTween;
using UnityEngine;

public class UIPlayTween : MonoBehaviour
{
	public GameObject tweenTarget;
	public int tweenGroup = 0;
	public Direction playDirection = Direction.Forward;
	public bool resetOnPlay = false;
	public bool includeChildren = false;
	public List<EventDelegate> onFinished = new List<EventDelegate>();

	private int mActive;

	// Plays every matching tween forward (or backward): the play direction, or its opposite when forward is false.
	public void Play(bool forward)
	{
		GameObject go = tweenTarget != null ? tweenTarget : gameObject;
		UITweener[] tweens = includeChildren ? go.GetComponentsInChildren<UITweener>(true) : go.GetComponents<UITweener>();
		int dir = (int)playDirection;
		if (!forward)
		{
			dir = -dir;
		}
		mActive = 0;
		foreach (UITweener tw in tweens)
		{
			if (tw.tweenGroup != tweenGroup)
			{
				continue;
			}
			if (!NGUITools.GetActive(go))
			{
				NGUITools.SetActive(go, true);
			}
			bool playForward = dir == 0 ? tw.direction == Direction.Reverse : dir > 0;
			if (resetOnPlay)
			{
				tw.Play(playForward);
				tw.ResetToBeginning();
			}
			tw.Play(playForward);
			++mActive;
			EventDelegate.Add(tw.onFinished, OnTweenFinished, true);
		}
	}

	// Runs onFinished once every tween started by the last Play is done.
	private void OnTweenFinished()
	{
		if (--mActive == 0)
		{
			EventDelegate.Execute(onFinished);
		}
	}
}
