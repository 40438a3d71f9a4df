/*
 * Reusable indicator effect. Reset reactivates it at a world position and replays its scale and
 * alpha tweens, and OnFinished hides it again.
 */
using UnityEngine;
using Game.Utils;

public class ReusableIndicator : MonoBehaviour
{
	
	public TweenScale mTweenScale;
	public TweenAlpha mTweenAlpha;
	
	
	public void Reset(Vector3 spawnPosition)
	{		
		gameObject.SetActive(true);
		// The cast to Vector2 drops the spawn position's z.
		NGUIHelper.AttachToWorldPosition(gameObject, (Vector2)spawnPosition);
		
		if (mTweenScale)
		{
			mTweenScale.ResetToBeginning();
			mTweenScale.PlayForward();
			mTweenAlpha.ResetToBeginning();
			mTweenAlpha.PlayForward();
			return;
		}		
	}
	
	public void OnFinished()
	{
		gameObject.SetActive(false);
	}
}
