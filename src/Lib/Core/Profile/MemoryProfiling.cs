/*
 * Unity component with no members of its own beyond an empty constructor.
 */
using UnityEngine;

namespace Lib.Core.Profile {
	public class MemoryProfileViewer : MonoBehaviour {
		public MemoryProfileViewer() { }
	}
}
