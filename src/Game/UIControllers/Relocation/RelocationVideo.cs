/*
 * Dialog controller with empty lifecycle hooks and an Init that takes no data and does nothing.
 */
using UnityEngine;
using Lib.Engine;
using Lib.Engine.Components;
using Game.UIControllers;
using Lib.Engine.Entity.UI.UIManagement;
using UnityEngine.SocialPlatforms;

namespace Game.UIControllers.Relocation
	{
		public class RelocationVideo : DialogController
		{
			void Start()
			{

			}

			void Update()
			{

			}
			
			public void Init(){}
		}
	}
