/*
 * Draws its camera upside down by flipping the projection's Y axis before culling, and reverses
 * backface culling while rendering because the flip mirrors triangle winding. CameraReset restores
 * a camera and clears IsInverted.
 */
using UnityEngine;

public class InvertCamera : MonoBehaviour {
	public static bool IsInverted = false;
	public Vector3 Axis = new Vector3 (1, -1, 1);

	void OnPreCull() {
		if (camera != null)
		{
			camera.ResetWorldToCameraMatrix();
			camera.ResetProjectionMatrix();
			camera.projectionMatrix = camera.projectionMatrix * Matrix4x4.Scale(new Vector3(1, -1, 1)); 
		}
		IsInverted = true;
	}
	
	void OnPreRender() {
		GL.SetRevertBackfacing(true);
	}
 
  	void OnPostRender() {
      GL.SetRevertBackfacing(false);
	}
	
	public static void CameraReset( Camera camera )
	{
		if (camera != null)
		{
			camera.ResetWorldToCameraMatrix();
			camera.ResetProjectionMatrix();
		}
		
		IsInverted = false;		
	}
}
