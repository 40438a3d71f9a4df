/*
 * Serializable tuning data for the sector view: orbit ring shapes, zoom fade curves, and the pairs
 * of tilt angles that UpdateCameraBackground blends by zoom.
 */
#region

using System.Collections.Generic;
using UnityEngine;
#endregion

namespace Game
{
	public class SectorViewParams : CommonViewParams
	{
		public SectorViewParams.OrbitsParams Orbits;      
				
		[System.Serializable]			
		public class OrbitParams
		{
			public string Name;
			public int OrbitIndex;
			public string Shape;
			public Color32 Color;
			public Color32 ColorHome;
			public float OrbitOffset;
			public int FadeCurve = -1;
			public float Width = 10;
			public float WidthHome = 10;
			public int NumQuads = 50;
			public float ArcAngle = 0.5f;
		}
		
		[System.Serializable]
		public class AnimCurveParam
		{
			public AnimationCurve Curve;
		}

		[System.Serializable]
		public class OrbitsParams
		{
	    	public OrbitParams[] Shapes;		
			/// <summary>
			/// SectorView.UpdateOrbitsFade keeps one RingFades colour per entry here, with alphas
			/// evaluated at the current zoom.
			/// </summary>
			public List<AnimCurveParam> FadeCurves = new List<AnimCurveParam>();
		}
		
		[System.Serializable]			
		public class SectorCamera3DParam
		{
			/// <summary>
			/// Tilts in degrees at zoom 0 and zoom 1, first for the background-planet camera and
			/// then for the backdrop camera.
			/// </summary>
			public float AngleZoomIn = 55;
			public float AngleZoomOut = 0;
			public float BackgroundAngleZoomIn = 20;
			public float BackgroundAngleZoomOut = 0;
		}

		public SectorCamera3DParam Camera3D;
	}
}
