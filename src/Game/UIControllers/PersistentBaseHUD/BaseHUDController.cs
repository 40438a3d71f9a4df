/*
 * Builds the persistent base HUD by choosing the anchor-point set for the current device type,
 * creating each configured prefab under its anchor, and keeping the resulting components so that
 * HUD events can be passed on to all of them. Init must run first: it seeds a shared context
 * value, then fills the component list that OnBaseCombat, OnViewSwitch and GetComponentsByAnchor
 * read. A desktop top-centre component supplies the labels that SetLocation and SetCoordinates
 * write to.
 */
using System;
using System.Collections.Generic;
using Game.Controllers;
using Game.Entity;
using Game.UIControllers.PersistentBaseHUD.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Graphics;
using UnityEngine;

namespace Game.UIControllers.PersistentBaseHUD
{
	public class BaseHudController : DialogController
	{
		[System.Serializable]
		public class HUDAnchorPoint
		{
			public string Label;
			public GameObject Anchor;
			public GameObject Prefab;
		}

		public enum AnchorPoint
		{
			TopLeft,
			TopCentre,
			TopRight,
			BottomRight,
			BottomLeft
		}
		#region Unity elements

		/// <summary>
		/// Only one of these three arrays is used, chosen in LoadComponentsFromPrefabs. The name of
		/// each entry's Anchor object must exactly match an AnchorPoint member, such as
		/// "TopCentre".
		/// </summary>
		[SerializeField]
		private HUDAnchorPoint[] DesktopAnchorPoints;
		[SerializeField]
		private HUDAnchorPoint[] MobileAnchorPoints;
		[SerializeField]
		private HUDAnchorPoint[] TabletAnchorPoints;

		[HideInInspector]
		public UILabel CoordinatesLabel;
		[HideInInspector]
		public UILabel LocationLabel;
		#endregion Unity elements

		private List<BaseHUDComponent> mComponents = new List<BaseHUDComponent>();

		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BaseHudController));

		public void Init()
		{
			InitContext();
			LoadComponentsFromPrefabs();
		}

		private void InitContext()
		{
			// The counter is seeded and the module count requested only when the key is absent, so
			// calling Init again keeps the existing value.
			if (Lib.Engine.GameData.Context.Root.Exists("hud.availabletobuild") == null)
			{
				Lib.Engine.GameData.Context.Root["hud.availabletobuild"] = 0;
				Singleton<RootView>.Inst.BaseControl.RequestModuleCount();
			}
		}

		private void LoadComponentsFromPrefabs()
		{
			HUDAnchorPoint[] anchorPoints;
			if (Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == Lib.Engine.Graphics.GfxQualitySettings.DeviceType.Mobile)
			{
				anchorPoints = MobileAnchorPoints;
			}
			else if (Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == Lib.Engine.Graphics.GfxQualitySettings.DeviceType.Desktop)
			{
				anchorPoints = DesktopAnchorPoints;
			}
			else
			{
				// Any device type other than Mobile or Desktop uses the tablet layout.
				anchorPoints = TabletAnchorPoints;
			}

			for (int i = 0; i < anchorPoints.Length; i++)
			{
				// Entries without a prefab are skipped silently and produce no component.
				if (anchorPoints[i].Prefab != null)
				{
					BaseHUDComponent component = NGUITools.AddChild(anchorPoints[i].Anchor, anchorPoints[i].Prefab).GetComponent<BaseHUDComponent>();

					if (component != null)
					{
						mComponents.Add(component);
						component.Init();
						// Enum.Parse throws if the anchor's name is not a member name. Point is
						// assigned after component.Init, so Init cannot read it.
						component.Point = (AnchorPoint)Enum.Parse(typeof(AnchorPoint), anchorPoints[i].Anchor.name.ToString());
						if (component.Point == AnchorPoint.TopCentre)
						{
							ProcessTopCentre(component);
						}
					}
					else
					{
						log.Error("Item created on '", anchorPoints[i].Label, "' is not a BaseHUDComponent.  Check the Prefab.");
					}
				}
			}
		}

		private void ProcessTopCentre(BaseHUDComponent component)
		{
			// Other top-centre components leave both labels null, which makes SetLocation and
			// SetCoordinates do nothing.
			if (component is global::UIControllers.PersistentBaseHUD.Components.Desktop.DesktopTopCentreController)
			{
				CoordinatesLabel = ((global::UIControllers.PersistentBaseHUD.Components.Desktop.DesktopTopCentreController)component).CoordinatesLabel;
				LocationLabel = ((global::UIControllers.PersistentBaseHUD.Components.Desktop.DesktopTopCentreController)component).LocationLabel;
			}
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}

		public void OnBaseCombat(bool isInCombat)
		{
			for (int i = 0; i < mComponents.Count; i++)
			{
				mComponents[i].OnBaseCombat(isInCombat);
			}
		}

		public void OnViewSwitch(RootView.ViewType viewType)
		{
			for (int i = 0; i < mComponents.Count; i++)
			{
				mComponents[i].OnViewSwitch(viewType);
			}
		}

		/// <summary>
		/// Returns a new list, which is empty before Init or when no component sits at that anchor.
		/// </summary>
		public List<BaseHUDComponent> GetComponentsByAnchor(AnchorPoint point)
		{
			List<BaseHUDComponent> ret = new List<BaseHUDComponent>();

			for (int i = 0; i < mComponents.Count; i++)
			{
				if (mComponents[i].Point == point)
				{
					ret.Add(mComponents[i]);
				}
			}

			return ret;
		}

		public void SetLocation(string value)
		{
			if (LocationLabel != null)
			{
				LocationLabel.text = value;
			}
		}

		public void SetCoordinates(string value)
		{
			if (CoordinatesLabel != null)
			{
				CoordinatesLabel.text = value;
			}
		}
	}
}
