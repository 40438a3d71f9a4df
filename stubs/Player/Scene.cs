// Stand-in for the game's Unity scene: the few objects that the game's start finds, built in code.
using System.Collections.Generic;
using Game.UIControllers;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Graphics;
using UnityEngine;

namespace Stubs.Player
{
	public static class Scene
	{
		public static readonly string[] UI_LAYERS = new string[]
		{
			"DebugTools", "UnclosableSystemDialogs", "SystemDialogs", "PriorityWarningDialogs", "WarningDialogs",
			"PrimarySubDialogs", "PrimaryDialogs", "Scene", "ContextMenus", "Tooltips", "HUDFleetTabs", "HUDChat",
			"HUD", "TutorialSkip", "Tutorial"
		};

		public static readonly string[] RENDER_ACTIONS = new string[]
		{
			"BackgroundPlanetCamera", "BackgroundCamera", "GameCamera", "_ShieldBuildingCamera", "_ShieldShipCamera",
			"_RadarCamera", "_UiFxCamera", "HudCamera", "ForegroundCamera"
		};

		// Builds the scene and gives back the object that holds the Game component. As Unity does when it loads a
		// scene, the Game object's inspector fields are set before it becomes active (before its Awake).
		public static GameObject Build()
		{
			GameObject uiRoot = new GameObject("UIRoot", typeof(UIRoot));
			GameObject uiCamera = new GameObject("Camera", typeof(Camera), typeof(UICamera));
			uiCamera.transform.parent = uiRoot.transform;
			List<UILayerPanelData> layers = new List<UILayerPanelData>();
			foreach (string layer in UI_LAYERS)
			{
				GameObject panel = new GameObject(layer, typeof(UIPanel));
				panel.transform.parent = uiRoot.transform;
				UILayerPanelData data = new UILayerPanelData();
				data.Name = layer;
				data.Panel = panel.GetComponent<UIPanel>();
				layers.Add(data);
			}

			GameObject loadingScreen = new GameObject("LoadingScreen", typeof(LoadingScreen));
			loadingScreen.transform.parent = uiRoot.transform;

			GameObject services = new GameObject("Services");
			GameObject webService = new GameObject("WebService", typeof(WebService));
			webService.transform.parent = services.transform;
			GameObject debugText = new GameObject("DebugText", typeof(Lib.Core.Utils.DebugText));
			debugText.transform.parent = services.transform;

			// The cameras that the views find by name, each with the render action that draws its layers, in drawing order.
			// The game camera is orthographic (the game sets only its orthographicSize), scrolls with the player's input, and
			// is the scene's main camera (Camera.main), through which the game turns screen points into world points.
			GameObject renderActions = new GameObject("RenderActions");
			Camera gameCamera = null;
			for (int i = 0; i < RENDER_ACTIONS.Length; i++)
			{
				GameObject camera = new GameObject(RENDER_ACTIONS[i], typeof(Camera), typeof(GfxRenderAction));
				camera.transform.parent = renderActions.transform;
				camera.GetComponent<Camera>().depth = i;
				camera.GetComponent<GfxRenderAction>().Name = RENDER_ACTIONS[i];
				if (RENDER_ACTIONS[i] == "GameCamera")
				{
					gameCamera = camera.GetComponent<Camera>();
					gameCamera.orthographic = true;
					camera.tag = "MainCamera";
					camera.AddComponent<ScrollCamera>();
				}
			}
			GameObject audio = new GameObject("AudioSettings", typeof(AudioSettings), typeof(Lib.Engine.Audio.AudioEngineGameObject));
			GameObject music = new GameObject("MusicGameObject", typeof(Lib.Engine.Audio.AudioEngineGameObject));
			music.transform.parent = audio.transform;
			// the sound listener, which follows the game camera
			GameObject listener = new GameObject("AudioListener", typeof(AudioCameraPositionTracker));
			listener.GetComponent<AudioCameraPositionTracker>().CameraToTrack = gameCamera;
			new GameObject("_Kochava Analytics", typeof(Kochava));
			// the object to which the Android and web hosts send their callbacks (UnitySendMessage)
			new GameObject("GameClientManager", typeof(GameClientManager));

			GameObject entityRoot = new GameObject("EntityGameObjectRoot");

			GameObject gameObject = new GameObject("Game");
			gameObject.SetActive(false);
			global::Game.Game game = gameObject.AddComponent<global::Game.Game>();
			game.UIRoot = uiRoot;
			game.UILayers = layers.ToArray();
			game.EntityGameObjectRoot = entityRoot;
			game.LoadingScreen = loadingScreen.GetComponent<LoadingScreen>();
			gameObject.SetActive(true);
			return gameObject;
		}
	}
}
