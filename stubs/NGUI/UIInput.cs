// Stand-in for NGUI's UIInput: an editable text field with validation and change callbacks; plus the game's additions
// (StringBuilder validator, onInsert, OnSelected, static OnAnyInputClick).
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class UIInput : MonoBehaviour
{
	// Returns the character to insert at charIndex into text, or '\0' to refuse it.
	public delegate char OnValidate(StringBuilder text, int charIndex, char addedChar);

	// The input that has the keyboard focus.
	public static UIInput selection;

	// The game's addition: raised with the input's object when any input is clicked (analytics).
	public static event Action<GameObject> OnAnyInputClick;

	public UILabel label;
	public int characterLimit = 0;
	public OnValidate onValidate;
	public List<EventDelegate> onChange = new List<EventDelegate>();

	// The game's addition: run after typed text went in.
	public List<EventDelegate> onInsert = new List<EventDelegate>();

	// The game's addition: raised when the input gets the focus.
	public event Action OnSelected;

	[SerializeField] private string mValue = "";
	[SerializeField] private string mDefaultText = "";
	[SerializeField] private bool mReadOnly;

	public string value
	{
		get { return mValue; }
		set
		{
			value = value ?? "";
			if (characterLimit > 0 && value.Length > characterLimit)
			{
				value = value.Substring(0, characterLimit);
			}
			if (mValue != value)
			{
				mValue = value;
				UpdateLabel();
				EventDelegate.Execute(onChange);
			}
		}
	}

	// Shown by the label while the value is empty.
	public string defaultText
	{
		get { return mDefaultText; }
		set
		{
			mDefaultText = value ?? "";
			UpdateLabel();
		}
	}

	public bool readOnly
	{
		get { return mReadOnly; }
		set { mReadOnly = value; }
	}

	// Types text at the end of the value: each character goes through the limit and the validator; then onInsert and onChange run.
	public void Insert(string text)
	{
		if (mReadOnly || string.IsNullOrEmpty(text))
		{
			return;
		}
		StringBuilder sb = new StringBuilder(mValue);
		foreach (char c in text)
		{
			if (characterLimit > 0 && sb.Length >= characterLimit)
			{
				break;
			}
			char ch = c;
			if (onValidate != null)
			{
				ch = onValidate(sb, sb.Length, ch);
			}
			if (ch != '\0')
			{
				sb.Append(ch);
			}
		}
		string result = sb.ToString();
		if (result != mValue)
		{
			mValue = result;
			UpdateLabel();
			EventDelegate.Execute(onInsert);
			EventDelegate.Execute(onChange);
		}
	}

	private void UpdateLabel()
	{
		if (label != null)
		{
			label.text = string.IsNullOrEmpty(mValue) ? mDefaultText : mValue;
		}
	}

	protected virtual void Start()
	{
		UpdateLabel();
	}

	public void OnClick()
	{
		if (OnAnyInputClick != null)
		{
			OnAnyInputClick(gameObject);
		}
	}

	public void OnSelect(bool isSelected)
	{
		if (isSelected && !mReadOnly)
		{
			selection = this;
			if (OnSelected != null)
			{
				OnSelected();
			}
		}
		else if (!isSelected && selection == this)
		{
			selection = null;
		}
	}
}
