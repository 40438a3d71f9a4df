// Stand-in for Unity's Camera (UnityEngine): projection state and real screen/viewport/world conversions; rendering only clears the target texture.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Skybox = 1,
		SolidColor = 2,
		Depth = 3,
		Nothing = 4
	}

	public sealed class Camera : Behaviour
	{
		private float mAspect = -1f;
		private Matrix4x4? mProjection;
		private Matrix4x4? mWorldToCamera;

		public float fieldOfView = 60f;
		public float nearClipPlane = 0.3f;
		public float farClipPlane = 1000f;
		public bool orthographic;
		public float orthographicSize = 5f;
		public float depth;
		public int cullingMask = -1;
		public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
		public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
		public Rect rect = new Rect(0f, 0f, 1f, 1f);
		public RenderTexture targetTexture;

		public static Camera current { get; private set; }

		internal static void ResetCurrent()
		{
			current = null;
		}

		public bool isOrthoGraphic
		{
			get { return orthographic; }
			set { orthographic = value; }
		}

		// The first enabled camera tagged MainCamera, else the first enabled camera.
		public static Camera main
		{
			get
			{
				Camera first = null;
				foreach (Camera c in allCameras)
				{
					if (c.CompareTag("MainCamera"))
					{
						return c;
					}
					if (first == null)
					{
						first = c;
					}
				}
				// Falling back to an untagged camera differs from Unity, whose Camera.main is null
				// when no enabled camera is tagged MainCamera.
				return first;
			}
		}

		public static Camera[] allCameras
		{
			get
			{
				List<Camera> list = new List<Camera>();
				foreach (Object o in FrameLoop.AllObjects(typeof(Camera), false))
				{
					Camera c = (Camera)o;
					if (c.enabled)
					{
						list.Add(c);
					}
				}
				return list.ToArray();
			}
		}

		public Rect pixelRect
		{
			get
			{
				float w = targetTexture != null ? targetTexture.width : Screen.width;
				float h = targetTexture != null ? targetTexture.height : Screen.height;
				return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
			}
			set
			{
				float w = targetTexture != null ? targetTexture.width : Screen.width;
				float h = targetTexture != null ? targetTexture.height : Screen.height;
				rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
			}
		}

		public float aspect
		{
			get
			{
				if (mAspect > 0f)
				{
					return mAspect;
				}
				Rect r = pixelRect;
				return r.height <= 0f ? 1f : r.width / r.height;
			}
			set { mAspect = value; }
		}

		public Matrix4x4 projectionMatrix
		{
			get
			{
				if (mProjection.HasValue)
				{
					return mProjection.Value;
				}
				if (orthographic)
				{
					float h = orthographicSize;
					float w = h * aspect;
					return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
				}
				return Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);
			}
			set { mProjection = value; }
		}

		public void ResetProjectionMatrix()
		{
			mProjection = null;
		}

		// Camera space looks down -z, as in Unity.
		public Matrix4x4 worldToCameraMatrix
		{
			get
			{
				if (mWorldToCamera.HasValue)
				{
					return mWorldToCamera.Value;
				}
				Transform t = transform;
				Matrix4x4 world = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
				return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * world.inverse;
			}
			set { mWorldToCamera = value; }
		}

		public void ResetWorldToCameraMatrix()
		{
			mWorldToCamera = null;
		}

		public Matrix4x4 cameraToWorldMatrix
		{
			get { return worldToCameraMatrix.inverse; }
		}

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 cam = worldToCameraMatrix.MultiplyPoint3x4(position);
			Vector3 ndc = projectionMatrix.MultiplyPoint(cam);
			return new Vector3((ndc.x + 1f) * 0.5f, (ndc.y + 1f) * 0.5f, -cam.z);
		}

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			return ViewportToScreenPoint(WorldToViewportPoint(position));
		}

		public Vector3 ViewportToScreenPoint(Vector3 p)
		{
			Rect r = pixelRect;
			return new Vector3(r.x + p.x * r.width, r.y + p.y * r.height, p.z);
		}

		public Vector3 ScreenToViewportPoint(Vector3 p)
		{
			Rect r = pixelRect;
			return new Vector3(r.width == 0f ? 0f : (p.x - r.x) / r.width, r.height == 0f ? 0f : (p.y - r.y) / r.height, p.z);
		}

		// The world point at the viewport position, p.z world units in front of the camera.
		public Vector3 ViewportToWorldPoint(Vector3 p)
		{
			Vector3 near;
			Vector3 far;
			ViewportToCameraSpace(p, out near, out far);
			float dz = far.z - near.z;
			float t = dz == 0f ? 0f : (-p.z - near.z) / dz;
			Vector3 cam = near + (far - near) * t;
			return cameraToWorldMatrix.MultiplyPoint3x4(cam);
		}

		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			return ViewportToWorldPoint(ScreenToViewportPoint(p));
		}

		public Ray ViewportPointToRay(Vector3 p)
		{
			Vector3 near;
			Vector3 far;
			ViewportToCameraSpace(p, out near, out far);
			Matrix4x4 toWorld = cameraToWorldMatrix;
			Vector3 a = toWorld.MultiplyPoint3x4(near);
			Vector3 b = toWorld.MultiplyPoint3x4(far);
			return new Ray(a, b - a);
		}

		public Ray ScreenPointToRay(Vector3 p)
		{
			return ViewportPointToRay(ScreenToViewportPoint(p));
		}

		private void ViewportToCameraSpace(Vector3 p, out Vector3 near, out Vector3 far)
		{
			Matrix4x4 inv = projectionMatrix.inverse;
			float x = p.x * 2f - 1f;
			float y = p.y * 2f - 1f;
			near = inv.MultiplyPoint(new Vector3(x, y, -1f));
			far = inv.MultiplyPoint(new Vector3(x, y, 1f));
		}

		// Sends OnPreRender/OnPostRender to the scripts on this camera; the only pixels "drawn" are the clear of the target texture.
		public void Render()
		{
			Camera previous = current;
			current = this;
			// Unity also sends OnPreCull before this and further messages such as OnRenderImage;
			// only these two are sent here.
			SendToScripts("OnPreRender");
			// A Skybox clear fills the texture with backgroundColor here, where Unity draws the
			// skybox when one is set.
			if (targetTexture != null && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox))
			{
				targetTexture.Clear(backgroundColor);
			}
			SendToScripts("OnPostRender");
			current = previous;
		}

		private void SendToScripts(string message)
		{
			foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
			{
				if (mb.enabled)
				{
					Lifecycle.Send(mb, message);
				}
			}
		}

		internal static void RenderAll()
		{
			Camera[] cams = allCameras;
			Array.Sort(cams, delegate(Camera a, Camera b) { return a.depth.CompareTo(b.depth); });
			foreach (Camera c in cams)
			{
				if (c.isActiveAndEnabled)
				{
					c.Render();
				}
			}
		}
	}
}
