/*
 * Batches every shield into one dynamic mesh drawn through an atlas instance. The constructor
 * loads each configured shield mesh from Resources, using the high variant only at High shield
 * quality when one is given. It copies vertices, triangles, UVs and a per-vertex alpha into
 * ShieldMeshData, then destroys the temporary GameObject. CreateInstance links a shield type to
 * its mesh data by name. Adding, removing or toggling visibility of an instance sets mDirty, and
 * Render rebuilds the combined buffers only while dirty.
 */
using System.Collections.Generic;
using UnityEngine;
using Game.Descriptor;
using Game.Entity;
using Lib.Engine.Entity;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Engine.Graphics;

namespace Game.Visual
{
	public class ShieldMesh : GfxMeshAtlasInstance
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ShieldMesh));
		public class ShieldMeshData
		{
			public string Name;
			public int NumVerts;
			public int NumTris;
			public Vector3[] Positions;
			public byte[] Alphas;
			public Vector2[] UVs;
			public int[] Tris;
		}
		
		/// <summary>
		/// Its Dispose removes it from the owning ShieldMesh, so the batch is rebuilt without it.
		/// </summary>
		public class Instance : Disposable
		{
			public GlobalParams.ShieldTypeParams ShieldTypeParams;
			public ShieldMeshData ShieldMeshData;
			protected ShieldMesh mShieldMesh;
			public ShieldComponentDescr Descr;
			public bool mVisible = true;
			public Matrix4x4 Matrix = Matrix4x4.identity;
			
			public Instance(ShieldMesh sm)
			{
				mShieldMesh = sm;
			}
			
			public override void Dispose()
			{
				mShieldMesh.RemoveInstance(this);
				mShieldMesh = null;
				ShieldTypeParams = null;
				ShieldMeshData = null;
				base.Dispose();
			}
			
			public bool Visible
			{
				get 
				{ 
					return mVisible; 
				}
				set 
				{ 
					if (mVisible != value)
					{
						mVisible = value;
						mShieldMesh.mDirty = true;
					}
				}
			}
		}
		
		private List<Instance> mInstances = new List<Instance>();
		private GlobalParams.ShieldsParams mShieldParams;
		private List<ShieldMeshData> mShieldMeshes = new List<ShieldMeshData>();
		
		private ShieldMesh(GlobalParams.ShieldsParams parameters, GfxViewport vp)
			: base(null, vp, "ShieldMesh")
		{
			mShieldParams = parameters;
			Material mat = new UnityEngine.Material(Gfx.Inst.GetMaterialTemplate(@"MaterialTemplates/ModuleShield"));
			DebugUtils.Assert(mat != null);
			Primitive.Material = mat;

			UseColors = true;
			
			foreach (GlobalParams.ShieldMeshParams pm in parameters.Meshes)
			{
				string meshParam = pm.MeshHigh;
				// pick the right mesh quality, must default to low.
				if (Gfx.Inst.QualitySettings.ShieldMesh != GfxQualitySettings.Level.High || string.IsNullOrEmpty(pm.MeshHigh))
				{
					meshParam = pm.Mesh;
				}

				// The guard tests Mesh even when MeshHigh was chosen, so an entry without a Mesh
				// value is skipped entirely.
				if (pm.Mesh != null && pm.Mesh != "")
				{
					Object obj = Resources.Load(meshParam);
					if (obj != null)
					{
						GameObject gobj = (GameObject)GameObject.Instantiate(obj);
						MeshFilter mf = (MeshFilter)gobj.GetComponent("MeshFilter");
						if (mf != null)
						{
							ShieldMeshData smd = new ShieldMeshData
							{
								Name = pm.Name,
								Positions = mf.mesh.vertices,
								Tris = mf.mesh.triangles,
								UVs = mf.mesh.uv,
								NumVerts = mf.mesh.vertices.Length,
								NumTris = mf.mesh.triangles.Length / 3,
							};
							
							int numa = mf.mesh.colors32.Length;
							smd.Alphas = new byte[numa];
							for (int i = 0; i < mf.mesh.colors32.Length; i++)
							{
								// Only the red channel of the source vertex colour is kept, later
								// used as alpha; for example, a red value of 200 gives alpha 200.
								smd.Alphas[i] = mf.mesh.colors32[i].r;
							}
							
							mShieldMeshes.Add(smd);
						}
						
						Disposable.SafeDisposeGameObject(ref gobj);
					}
				}
			}
		}
		
		public override void Dispose()
		{
			mViewport.RemoveMeshAtlasInstance(this);
			base.Dispose();
		}

		/// <summary>
		/// Returns null and logs an error when the type name is unknown or its MeshName matches no
		/// loaded mesh.
		/// </summary>
		public Instance CreateInstance(string name)
		{
			Instance inst = null;
			
			GlobalParams.ShieldTypeParams stp = mShieldParams.ShieldTypes.Find(x => x.Name == name);
			if (stp != null)
			{
				ShieldMeshData smd = mShieldMeshes.Find(x => x.Name == stp.MeshName);
				if (smd != null)
				{
					inst = new Instance(this);
					inst.ShieldTypeParams = stp;
					inst.ShieldMeshData = smd;
					mInstances.Add(inst);
					mDirty = true;
					
				}
			}
			
			if (inst == null)
			{
				log.Error("Fail to create Shield Mesh with type ]", new object[] { name, "], missing / incorrect description" });
			}
			
			return inst;
		}

		public void RemoveInstance(Instance inst)
		{
			mInstances.Remove(inst);
			mDirty = true;
		}

		private bool mDirty;

		/// <summary>
		/// Returns null for null parameters; otherwise the new mesh is registered with the
		/// viewport, and its Dispose unregisters it.
		/// </summary>
		public static ShieldMesh Create(GlobalParams.ShieldsParams parameters, GfxViewport vp)
		{
			ShieldMesh ret = null;
			
			if (parameters != null)
			{
				ret = new ShieldMesh(parameters, vp);
				vp.AddMeshAtlasInstance(ret);
			}
			
			return ret;
		}
		
		public void SetDynamicTexture(Texture t)
		{
			Primitive.Material.SetTexture("_DynShieldTex", t);
			// The scroll offset stays in [0,1); for example, 12.5 s at speed 0.3 gives 3.75, so
			// the offset is 0.75.
			Primitive.Material.SetFloat("_ScrollOffset", MathUtils.Frac(Lib.Core.Utils.TimeManager.GetGameTimeSeconds() * mShieldParams.ScrollSpeed));
		}
		
		public override void Render(GfxRenderAction ra, int renderOrderId)
		{
			if (mDirty)
			{
				mDirty = false;
				
				int totalTris = 0;
				int totalVerts = 0;
				
				// The first pass sums the sizes of visible instances so the buffers can be
				// allocated once before the second pass fills them.
				int numMeshes = mInstances.Count;
				for (int i = 0; i < numMeshes; i++)
				{
					Instance inst = mInstances[i];
					if (inst.Visible)
					{
						totalTris += inst.ShieldMeshData.NumTris;
						totalVerts += inst.ShieldMeshData.NumVerts;
					}
				}
				
				int ti = 0;
				int vi = 0;
				
				if (totalTris > 0)
				{
					Gfx.RenderCallCount++;
					ReallocateData(totalTris, totalVerts, 0, true);
					
					for (int i = 0; i < numMeshes; i++)
					{
						Instance inst = mInstances[i];
						if (inst.Visible)
						{
							ShieldMeshData smd = inst.ShieldMeshData;
							Color32 col = inst.ShieldTypeParams.Color;
							
							totalVerts = smd.NumVerts;
							for (int j = 0; j < totalVerts; j++)
							{
								int ind = vi + j; 
								// Vertices are baked into world space with the instance matrix;
								// colour comes from the shield type with the mesh's own alpha. U
								// is remapped into the type's atlas strip by offset plus scale,
								// while V is kept.
								mVertices[ind] = inst.Matrix.MultiplyPoint3x4(smd.Positions[j]);
								mColors[ind] = new Color32(col.r, col.g, col.b, smd.Alphas[j]);
								mUvs[ind] = new Vector2(inst.ShieldTypeParams.UVOffsetU + inst.ShieldTypeParams.UVScaleU * smd.UVs[j].x, smd.UVs[j].y);
							}
							
							int total3 = smd.NumTris * 3;
							for (int j = 0; j < total3; j++)
								mIndicies[j + ti] = smd.Tris[j] + vi;
							
							vi += totalVerts;
							ti += total3;
						}
					}
				}

				// When no instance is visible, this uploads zero counts and leaves Active
				// unchanged.
				UpdateMeshData(ti, vi);
				
				if (totalTris > 0)
					Active = true;
				
				Update(renderOrderId, ti / 6);
			}
		}	
	}
}
