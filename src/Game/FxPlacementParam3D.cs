using UnityEngine;

namespace Game
{
	// One effect of a ship's params: the fx shown in the action state ActionState, placed at the mesh
	// dummy named Slot. Once the mesh has loaded, Offset holds that dummy's position and Is3D whether
	// the dummy was found.
	[System.Serializable]
	public class FxPlacementParam3D
	{
		public string ActionState;
		public string Fx;
		public string Slot;
		public Vector3 Offset;
		public bool Is3D;
	}
}
