/*
 * Builds a planet from several sub-meshes and materials that load asynchronously, then updates its
 * lighting, lens flare and ring placement. Load finds the planet descriptor by name and makes one
 * PlanetMeshLoadInfo per sub-mesh. It then issues one mesh load and one material load per
 * sub-mesh, each tied to a child call of a MultiStageCallback whose handler is OnAllDataLoaded.
 * OnPlanetMeshLoaded and OnPlanetMaterialLoaded fill the shared info entries and dispose their
 * child calls. OnAllDataLoaded instantiates the meshes under a new Root, and the caller's callback
 * hangs off the outer stage. SetLightParameters, InitTransform and UpdatePlanetRing do nothing to
 * the scene until Root exists.
 */
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using System.IO;
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display3D;
using Lib.Core.Utils;
using Lib.Engine.Entity;

using Game.Descriptor;
using Game.Entity;
using Game.Visual;

namespace Game.Visual {
public class PlanetMesh : GfxMesh {
	public string			Name;
	public GlobalParams.PlanetParams PlanetParams;
	private static Logger log = Log.GetLoggerForClass(typeof(PlanetMesh));

	/// <summary>
	/// The w component stays 0, so the shader receives a direction rather than a position; the
	/// value is pushed to each child material as _LightDir.
	/// </summary>
	private Vector4			mLightDirection	= new Vector4(1f, 0f, 0f, 0f);

	public PlanetMesh() {
	}

	public string ControllerId
	{
		get;set;
	}

	public override void Dispose()
	{
		base.Dispose();
	}

	/// <summary>
	/// Vector3 is a struct, so normalizing here leaves the caller's vector unchanged. The direction
	/// is applied at once; if Root is still null, nothing is set and nothing here re-applies it
	/// later.
	/// </summary>
	public void SetLightParameters(Vector3 dir)
	{
		dir.Normalize();
		mLightDirection.Set(dir.x, dir.y, dir.z, 0);
		SetLightParametersToMaterial();
	}

	/// <summary>
	/// A value of 0 means the flare effect object has not been created yet; the next
	/// UpdatePlanetLensflare call creates it.
	/// </summary>
	public uint SunLensFlareId;
	/// <summary>
	/// The current intensity eases toward the target by at most 0.15 per call, so occlusion fades
	/// rather than snaps.
	/// </summary>
	public float LensFlareCurrentIntensity = 1f;
	public float LensFlareTargetIntensity = 1f;
	/// <summary>
	/// Does nothing when the planet has no flare configured. The world position is projected
	/// through the backdrop camera and scaled by backdropSizeMultiplierInv into game-screen pixels.
	/// It is then converted to a world point of the game camera to place the flare.
	/// </summary>
	public static void UpdatePlanetLensflare(PlanetMesh mesh, Vector3 pos, Camera camera3d, Camera cameraGame, float intensity, float backdropSizeMultiplierInv, Lib.Engine.Entity.Entity entityBlockingLensflare = null)
	{
		if (!String.IsNullOrEmpty(mesh.PlanetParams.PlanetViewLensFlare))
		{
			if (mesh.SunLensFlareId == 0)
			{
				mesh.SunLensFlareId = Gfx.Inst.FxManager.CreateFxObjectInternal(mesh.PlanetParams.PlanetViewLensFlare, 0, 0);
			}

			Lib.Engine.Graphics.Fx.FxObject flare = Gfx.Inst.FxManager.GetFxObjectInternalId(mesh.SunLensFlareId);
			if (flare != null)
			{
				Vector3 posScreen = camera3d.WorldToScreenPoint(pos) * backdropSizeMultiplierInv;
				Vector3 posScreenInMainCam = cameraGame.ScreenToWorldPoint(posScreen);
				flare.PosX = posScreenInMainCam.x;
				flare.PosY = posScreenInMainCam.y;
				// This raw value is overwritten below by intensity times the eased occlusion
				// factor.
				flare.Intensity = intensity;

				// Without a blocking entity, no occlusion test runs and LensFlareCurrentIntensity
				// keeps whatever value it last had.
				if (entityBlockingLensflare != null)
				{
					// The y coordinate is flipped against RenderHeight before the hit test.
					Lib.Engine.Entity.Entity entity = entityBlockingLensflare.FindAt(posScreen.x, Gfx.Inst.RenderHeight - posScreen.y);
					if (entity != null)
					{
						Vector2 localPosition = entity.FindAtLocalPosition;
						Lib.Engine.Entity.Visual visual = entity as Lib.Engine.Entity.Visual;
						if (visual != null)
						{
							float coverage = visual.FindThisCoverageAt(localPosition.x, localPosition.y, -4, 4);
							// Partial coverage dims the flare proportionally; for example,
							// coverage 0.3 gives target 0.7. A non-Visual hit hides the flare
							// fully, and no hit shows it fully.
							mesh.LensFlareTargetIntensity = 1f - coverage;
								
						}
						else
						{
							mesh.LensFlareTargetIntensity = 0;
						}
					}
					else
					{
						mesh.LensFlareTargetIntensity = 1f;
					}
					
					float delta = 0.15f;
					// Step toward the target, capped at 0.15 in size. For example, going from 1 to
					// 0.2 gives 0.85, 0.70, 0.55, 0.40, then 0.25, where the remaining gap of 0.05
					// is under 0.15 and snaps to 0.2.
					float intensityDelta = Mathf.Min(Mathf.Abs(mesh.LensFlareTargetIntensity - mesh.LensFlareCurrentIntensity), delta) * Mathf.Sign(mesh.LensFlareTargetIntensity - mesh.LensFlareCurrentIntensity);
					mesh.LensFlareCurrentIntensity += intensityDelta;

					if (Mathf.Abs(mesh.LensFlareTargetIntensity - mesh.LensFlareCurrentIntensity) < delta)
					{
						mesh.LensFlareCurrentIntensity = mesh.LensFlareTargetIntensity;
					}
				}

				flare.Intensity = intensity * mesh.LensFlareCurrentIntensity;
			}
		}
	}

	/// <summary>
	/// Only direct children of Root are visited. Reading Renderer.material gives each renderer its
	/// own material instance, so setting the vector does not touch the shared asset.
	/// </summary>
	private void SetLightParametersToMaterial()
	{
		if (Root != null)
		{
			for (int i = 0; i < Root.transform.childCount; ++ i)
			{
				GameObject gobj = Root.transform.GetChild(i).gameObject;
				
				Renderer r = (Renderer)gobj.GetComponent("MeshRenderer");
				if ((r != null) && (r.material != null))
				{
					r.material.SetVector("_LightDir", mLightDirection);
				}
			}
		}
	}

	/// <summary>
	/// One entry per sub-mesh, written by two independent load callbacks (mesh and material) plus
	/// meshName from Load, and read together in OnAllDataLoaded.
	/// </summary>
	public class PlanetMeshLoadInfo
	{
		public object mesh;
		public PlanetMesh planetMesh;
		public Material material;
		public string meshName;
	}

	/// <summary>
	/// Copies the loaded material so changes to this planet's material, such as _LightDir, do not
	/// alter the shared asset. Disposing the child call marks this load stage as done.
	/// </summary>
	public static void OnPlanetMaterialLoaded(object mat, MultiStageCallback multiStageCallback, PlanetMeshLoadInfo meshLoadInfo)
	{
		meshLoadInfo.material = new Material(mat as Material);
		Disposable.SafeDispose(ref multiStageCallback);
	}

	/// <summary>
	/// If the planet was disposed while loading, the mesh is not recorded. The child call is still
	/// disposed so the parent stage is not left waiting.
	/// </summary>
	public static void OnPlanetMeshLoaded(object mesh,
		PlanetMesh planetMesh,
		MultiStageCallback multiStageCallback,
		PlanetMeshLoadInfo meshLoadInfo)
	{
		if (!planetMesh.IsDisposed)
		{
			meshLoadInfo.mesh = mesh;
			meshLoadInfo.planetMesh = planetMesh;
		}
		Disposable.SafeDispose(ref multiStageCallback);
	}

	/// <summary>
	/// The planet name is written to the local log, while key and message go to the remote error
	/// report.
	/// </summary>
	private static void LogMaterialIssue(string key, string message, string name)
	{
		log.Info("Setting up planet material encuntered error: ", new object[] { name });
		log.RemoteGameError(key, message, null);
	}

	/// <summary>
	/// Skipped entirely for a disposed planet, apart from releasing the stage. Each loaded mesh
	/// object is instantiated, renamed and given its copied material. Material problems are
	/// reported but do not stop the object from being parented under Root.
	/// </summary>
	public static void OnAllDataLoaded(PlanetMesh planetMesh,
		MultiStageCallback multiStageCallback,
		List<PlanetMeshLoadInfo> meshLoadInfo)
	{
		if (!planetMesh.IsDisposed)
		{
			planetMesh.Root = new GameObject(planetMesh.Name);
			for (int i = 0; i < meshLoadInfo.Count; i ++)
			{
				PlanetMeshLoadInfo planetMeshData = meshLoadInfo[i];

				var obj  = planetMeshData.mesh as UnityEngine.Object;
				GameObject goPlanetMesh = (GameObject)GameObject.Instantiate(obj);
				goPlanetMesh.name = planetMeshData.meshName;

				MeshRenderer r = goPlanetMesh.GetComponent<MeshRenderer>();
				if (r != null)
				{
					r.material = planetMeshData.material;
				}

				if (planetMeshData.material != null)
				{
				if (planetMeshData.material.shader == null)
				{
						LogMaterialIssue("MATERIAL_SHADER", "Planet mesh material has null shader", planetMesh.Name + ", " + planetMeshData.material);
				}
					else if (!planetMeshData.material.shader.isSupported)
				{
					LogMaterialIssue("MATERIAL_SHADER_NOT_SUPPORTED", "Planet mesh shader is not supported", planetMesh.Name + ", " + planetMeshData.material);
					}
				}
				else
				{
					LogMaterialIssue("MATERIAL_NULL", "Planet mesh material is null", planetMesh.Name + ", " + planetMeshData.material);
				}

				goPlanetMesh.transform.parent = planetMeshData.planetMesh.Root.transform;
			}
			meshLoadInfo = null;
		}
		Disposable.SafeDispose(ref multiStageCallback);
	}


	/// <summary>
	/// Name becomes prefix when one is given, otherwise the planet name. If no descriptor matches
	/// name, nothing is loaded and no callback is created here.
	/// </summary>
	public void Load<A>(string name, string prefix,
		Delegate<PlanetMesh, A> callback,
		A dataA)
	{
		Name = string.IsNullOrEmpty(prefix) ? name : prefix;

		PlanetMeshesDescr planetMeshesDescr = RootView.Inst.PlanetMeshes;
		var planetMeshes = planetMeshesDescr.Planets.Find(a => { return a.Name == name; });
		if (planetMeshes != null)
		{
			// The entries are created up front so both callbacks for index i write into the same
			// object, whichever finishes first.
			var PlanetMeshLoadInfoList = new List<PlanetMeshLoadInfo>();
			for (int i = 0; i < planetMeshes.Meshes.Count ; ++i)
			{
				PlanetMeshLoadInfoList.Add(new PlanetMeshLoadInfo());
			}

			// The using blocks dispose the parent stages when this method returns; the per-load
			// child calls stay outstanding until their loads finish.
			using (MultiStageCallback AllDataLoadedCallback = MultiStageCallback.Create(
										"PlanetMeshLoad",
										callback,
										this,
										dataA))
			{
				using (MultiStageCallback meshesLoadedCallback = MultiStageCallback.Create(
											"PlanetMeshLoad",
											OnAllDataLoaded,
											this,
											AllDataLoadedCallback.CreateChildCall("AllDataLoaded"),
											PlanetMeshLoadInfoList))
				{
					// This child is held open while the loop creates the per-load children and is
					// released once every load has been issued.
					MultiStageCallback preMeshLoop = meshesLoadedCallback.CreateChildCall("PlanetMeshLoadPreLoop");
					for (int i= 0 ; i < planetMeshes.Meshes.Count ; ++i)
					{
						PlanetMeshesDescr.MeshDescr meshDescr = planetMeshes.Meshes[i];
						// For example, index 3, descriptor "Ring" and planet "Saturn" give
						// "03Ring_Saturn". The child-call name appends the index again, giving
						// "03Ring_Saturn3".
						PlanetMeshLoadInfoList[i].meshName = i.ToString("D2") + meshDescr.Name + "_" + name;
						MultiStageCallback MeshDelegate =
							meshesLoadedCallback.CreateChildCall(PlanetMeshLoadInfoList[i].meshName + i);

						MultiStageCallback materialDelegate = meshesLoadedCallback.CreateChildCall(meshDescr.Material + i);

						DataManager.Inst.Load(	String.Format("{0}.fbx", meshDescr.Mesh),
												Call<object>.Make(OnPlanetMeshLoaded, this, MeshDelegate, PlanetMeshLoadInfoList[i]));

						DataManager.Inst.Load(	String.Format("{0}.mat", meshDescr.Material),
												Call<object>.Make(OnPlanetMaterialLoaded, materialDelegate, PlanetMeshLoadInfoList[i]));
					}
					Disposable.SafeDispose(ref preMeshLoop);
				}
			}
		}
	}

	/// <summary>
	/// Applies a uniform scale on all three axes; has no effect before loading has created Root.
	/// </summary>
	public void InitTransform(Vector3 pos, float scale)
	{
		if (Root != null)
		{
			Root.transform.localPosition = pos;
			Root.transform.localScale = new Vector3(scale, scale, scale);
		}
	}

	// 2D
	public void InitTransform(Vector2 pos)
	{
		// Keeps the planet on the z = 0 plane; has no effect before Root exists.
		if (Root != null)
		{
			Root.transform.localPosition = new Vector3(pos.x, pos.y, 0.0f);
		}
	}



	// For the different rings
	public static void UpdatePlanetRing(Camera camera, PlanetMesh planetMesh, float planetRotationSpeed, float ringScaleMultiplier = 1.0f, int ringIndex = 1, bool rotateRing90d = false)
	{
		// Each call spins the first child around Root's forward axis by planetRotationSpeed
		// degrees. When the camera is outside the planet radius, it also places the child at
		// ringIndex on the silhouette circle, faces it toward the camera and scales it to match.
		if (planetMesh != null && planetMesh.Root != null)
		{
			if (planetMesh.Root.transform.childCount > 0)
			{
				((Transform)planetMesh.Root.transform.GetChild(0)).Rotate(planetMesh.Root.transform.forward, planetRotationSpeed); 

				if (planetMesh.Root.transform.childCount > ringIndex)
				{
					Transform trans = planetMesh.Root.transform.GetChild(ringIndex);
					if (trans != null)
					{
						Vector3 planetPos = planetMesh.Root.transform.position;
						Vector3 cameraPos = camera.transform.position;
						Vector3 diff = planetPos - cameraPos;
						float distToPlanet = diff.magnitude;
						float planetRadius = planetMesh.Root.transform.localScale.x * 1.674f; //planet mesh is by default 1.674m units if the scale is 1

						if (distToPlanet > planetRadius)
						{
							// With the camera at distance d and planet radius r: h is the tangent
							// length, the silhouette circle radius is h·r/d, and its centre lies
							// sqrt(h²−ρ²) from the camera. For d=10 and r=6, that gives h=8,
							// ρ=4.8, offset 6.4 and ring scale 0.8 times the multiplier.
							float triangleHeight = Mathf.Sqrt(distToPlanet * distToPlanet - planetRadius * planetRadius);
							float ringRadius = triangleHeight * planetRadius / distToPlanet;
							float adjacentOnHor = Mathf.Sqrt(triangleHeight * triangleHeight - ringRadius * ringRadius);

							Vector3 ringPos = cameraPos + diff.normalized * adjacentOnHor;
							trans.position = ringPos;
							trans.LookAt(cameraPos);
							if (rotateRing90d)
							{
								trans.Rotate(Vector3.right, 90);
							}
							float ringMeshScale = ringScaleMultiplier * ringRadius / planetRadius;
							trans.localScale = new Vector3(ringMeshScale, ringMeshScale, ringMeshScale);
						}
					}
				}
			}
		}
	}
}

}
