using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// Base of the tunable parameter components that prefabs carry (view params, keyframe sets, entity params).
	/// </summary>
	public class ParamsBase : MonoBehaviour
	{
		/// <summary>
		/// The path the parameters were loaded from.
		/// </summary>
		public string Url;
	}
}
