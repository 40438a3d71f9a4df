using System;
using UnityEngine;

namespace Lib.Engine.Components
{
	/// <summary>
	/// Hands the frame update on to whoever listens, while the component is enabled: lets a
	/// non-updating controller follow a drag only while one is in progress.
	/// </summary>
	public class UnityEventCallbackComponent : MonoBehaviour
	{
		public event Action OnUpdate;

		private void Update()
		{
			if (OnUpdate != null)
			{
				OnUpdate();
			}
		}
	}
}
