/*
 * Moves a GameObject toward a position over a given time in a coroutine, easing each axis with
 * SmoothStep, then snaps it there and runs the callback. The other methods have empty bodies.
 */
using UnityEngine;
using System.Collections;

public class ScriptTweenController : MonoBehaviour {

    void Awake()
    {
    }

	// Use this for initialization
	void Start () {
	
	}

    private void DoTweenFromTo(GameObject startPosObj, GameObject finalPosObj, float time,
        System.Action OnComplete)
    {
    }

    IEnumerator MoveTo(GameObject target, Vector3 position, float time, System.Action onComplete)
    {
        Vector3 end = position;
        float t = 0;
        while (t < 1.0f) 
        {
            yield return null;
            // With a time of 0.5 and 0.02-second frames, t rises by 0.04 per frame and reaches 1
            // after about 25 frames.
            t += Time.deltaTime / time;
            Vector3 currPos = target.transform.position;
            target.transform.position = new Vector3(Mathf.SmoothStep(currPos.x, position.x, t),
                Mathf.SmoothStep(currPos.y, position.y, t),
                Mathf.SmoothStep(currPos.z, position.z, t));
        }
        target.transform.position = end;
        onComplete.Invoke();
    }
}
