using Lib.Engine.Components;
using Lib.Engine.Script;
using UnityEngine;

/// <summary>
/// Helpers on GameObjects and components for the UI: pointing an object at a context path,
/// rebinding it, moving it under another parent so that its binds follow, and giving it the
/// script id under which tutorial scripts find it.
/// </summary>
public static class ComponentExtentions
{
	/// <summary>
	/// Binds the object to a context path (absolute with a leading '/', otherwise relative to the
	/// nearest parent path), through the object's ContextPathComponent, added if it has none.
	/// </summary>
	public static void SetContext(this GameObject obj, string path)
	{
		ContextPathComponent pathComponent = obj.GetOrCreateComponent<ContextPathComponent>();
		pathComponent.Path = path ?? string.Empty;
	}

	/// <summary>Makes every context component under the object (inactive ones too) work out its path again and rebind.</summary>
	public static void ForceUpdateContext(this GameObject obj)
	{
		ContextComponent[] components = obj.GetComponentsInChildren<ContextComponent>(true);
		for (int i = 0; i < components.Length; i++)
		{
			components[i].ForceFullRebind();
		}
	}

	/// <summary>Moves the object under a new parent and rebinds it to the contexts there.</summary>
	public static void ReparentAndUpdateContext(this GameObject obj, GameObject newParent)
	{
		obj.transform.parent = newParent != null ? newParent.transform : null;
		obj.ForceUpdateContext();
	}

	public static void ReparentAndUpdateContext(this Component component, GameObject newParent)
	{
		component.gameObject.ReparentAndUpdateContext(newParent);
	}

	public static T GetOrCreateComponent<T>(this GameObject obj) where T : Component
	{
		T component = obj.GetComponent<T>();
		if (component == null)
		{
			component = obj.AddComponent<T>();
		}
		return component;
	}

	/// <summary>Registers the object with the scripts under the id (through its ScriptIDComponent, added if it has none).</summary>
	public static void SetScriptId(this GameObject obj, string scriptId)
	{
		obj.GetOrCreateComponent<ScriptIDComponent>().ScriptID = scriptId ?? string.Empty;
	}

	/// <summary>Takes the object's script id away, so that scripts no longer find it.</summary>
	public static void RemoveScriptId(this GameObject obj)
	{
		ScriptIDComponent component = obj.GetComponent<ScriptIDComponent>();
		if (component != null)
		{
			component.ScriptID = string.Empty;
		}
	}

	/// <summary>Gives the object and everything under it the tag.</summary>
	public static void SetTagRecursive(this GameObject obj, string tag)
	{
		obj.tag = tag;
		Transform t = obj.transform;
		for (int i = 0; i < t.childCount; i++)
		{
			t.GetChild(i).gameObject.SetTagRecursive(tag);
		}
	}
}
