using UnityEngine;

public static class GameObjectExtensions
{
	private const string CLONE_SUFFIX = "(Clone)";

	// The object's name without the "(Clone)" suffixes that Instantiate appends.
	public static string GetNonEditorName(this GameObject obj)
	{
		string name = obj.name;
		while (name.EndsWith(CLONE_SUFFIX))
		{
			name = name.Substring(0, name.Length - CLONE_SUFFIX.Length).TrimEnd();
		}
		return name;
	}
}
