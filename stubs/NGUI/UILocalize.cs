// Stand-in for NGUI's UILocalize: sets the text of the label on its object from Localization by key.
using UnityEngine;

public class UILocalize : MonoBehaviour
{
	public string key;

	protected virtual void OnEnable()
	{
		Localize();
	}

	public void Localize()
	{
		UILabel label = GetComponent<UILabel>();
		// An empty key leaves the label as it is here; NGUI's UILocalize uses the label's text as
		// the key.
		if (label != null && !string.IsNullOrEmpty(key))
		{
			label.text = Localization.instance.Get(key);
		}
	}
}
