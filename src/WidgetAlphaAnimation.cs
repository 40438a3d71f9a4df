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
        // Each frame (also in edit mode), only the alpha is replaced and RGB is kept. The alpha
        // field therefore overrides any alpha set on the widget elsewhere.
        mWidget.color = new Color(mWidget.color.r, mWidget.color.g, mWidget.color.b, alpha);
	}

    void LateUpdate()
    {
    }
}
