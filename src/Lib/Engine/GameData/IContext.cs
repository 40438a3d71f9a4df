using System.Collections.Generic;

namespace Lib.Engine.GameData
{
	/// <summary>
	/// A node of the context data tree that UI and expressions read: values by key, lookups of sub-nodes and the list of keys.
	/// </summary>
	public interface IContext
	{
		object this[string key] { get; set; }

		IEnumerable<string> Keys { get; }

		IContext Exists(string key);

		object GetRawValue(string key);
	}
}
