/*
 * Dialog controller with empty Start and Update hooks and no behaviour of its own.
 */
using UnityEngine;
using Lib.Engine;
using Lib.Engine.Components;
using Game.UIControllers;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;

public class RelocationAttempt : DialogController {
	
	void Start(){
	
	}
	
	void Update(){
	
	}
}
