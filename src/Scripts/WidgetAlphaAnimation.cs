using UnityEngine;

[RequireComponent(typeof(UIWidget)),ExecuteInEditMode()]
public class WidgetAlphaAnimation : MonoBehaviour {
    UIWidget mWidget;
    public float alpha = 1.0f;
	// Use this for initialization
	void Start () {
        mWidget = GetComponent<UIWidget>();
	}
	
	// Update is called once per frame
	void Update () {
        mWidget.color = mWidget.color;
	}

    void LateUpdate()
    {
    }
}
