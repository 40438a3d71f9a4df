/*
 * Defines the game's input actions and control schemes, and builds the binding tables that the
 * base InputMap works from for the current device type. Init is the entry point. On a desktop
 * device it fills InputMap.schemes with three web schemes and selects Web_FB; on a handheld device
 * it fills three mobile schemes and selects Mobile_Hyrbid. On either path it then fills the shared
 * dictionary that pairs each Scheme with a short settings string. SettingStringToScheme and
 * SchemeToSettingName convert through that dictionary, so they only return real results after Init
 * has run. Each binding pairs an ACTION_TYPE, cast to int, with an int array that mixes positive
 * KeyCode values and negative codes, some of them wrapped in OneOff.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Xml.Serialization;
using Lib.Engine.Event;

/// <summary>
/// Holds only static members, so nothing needs an instance. The scheme tables it builds live in the
/// inherited static InputMap.schemes, and every Populate call replaces that array for the whole
/// program.
/// </summary>
public class GameInputMap : Lib.Engine.Event.InputMap
{
	/// <summary>
	/// Each member's int value is its position in this list, and every KeyMap below stores that
	/// int. Inserting, removing or reordering a member therefore shifts the id of every later
	/// member and of every binding that uses it. New actions are safest appended at the end.
	/// </summary>
	public enum ACTION_TYPE
	{
		Activate,
		Deactivate,
		CombatObjectDrag,
		MetaObjectDrag,
		UpdateHover,
		Toggle,
		Select,
		CloseAllDialogs,
		GoBackDialog,
		DefaultActionSelect,
		SelectCombatCard,
		SelectAllCombatCards,
		PickUpCombatCard,
		DragCombatCard,
		TBarDragItem,
		TBarSelectItem,
		SelectShipIndividual,
		SelectShipAdd,
		SelectAllOfType,
		SelectAll,
		SelectShipToggle,
		OpenSpaceMoveSelectedShipsToPosition,
		OpenSpaceStrafeSelectedShipsToPosition,
		OpenSpaceSelectedShipsToPosition,
		SetAttackTarget,
		SetPrimaryTarget,
		ClearPrimaryTarget,
		ActivateCombatNode,
		ActivateMetaNode,
		DragRotateStartFromNode,
		DragRotateStartFromNodeSecondary,
		DragRotateStart,
		DragRotateStartSecondary,
		DragRotateUpdate,
		DragRotateUpdateSecondary,
		DragRotateEnd,
		CancelAction,
		MoveAndSetEndRotation,
		ModulePickup,
		ModulePickupSecondary,
		ModuleDrag,
		ModuleRotate,
		ModuleRotateSecondary,
		ModuleDrop,
		LassoSelectStart,
		LassoSelectStartSecondary,
		LassoSelectUpdate,
		LassoSelectEnd,
		DragRectSelectionStart,
		DragRectSelectionUpdate,
		DragRectSelectionEnd,
		SetSelectionAsGroup,
		AddSelectionToGroup,
		ShiftGroupSelectionLeft,
		ShiftGroupSelectionRight,
		SelectGroupFromNumber,
		SelectMultiMetaObjects,
		SelectFleetTab,
		SelectContextButton1,
		SelectContextButton2,
		SelectContextButton3,
		SelectContextButton4,
		Pan,
		Zoom,
		ZoomMin,
		ZoomMax,
		ZoomMinSecondary,
		ZoomMaxSecondary,
		Exit,
		MetaBookmarkOpen,
	}

	/// <summary>
	/// These values are cast to int and stored as schemeId, and SetSchemeFromId is called with the
	/// same cast. Reordering members changes those ids, so every place that uses a scheme id must
	/// still agree afterwards.
	/// </summary>
	public enum Scheme
	{
		/// <summary>
		/// Returned by SettingStringToScheme when no settings string matches. Init never adds it to
		/// the dictionary, so SchemeToSettingName gives null for it.
		/// </summary>
		None,
		Web_Mobile,
		Web_FB,
		Web_RTS,
		Mobile_Drag,
		Mobile_Tap,
		Mobile_Hyrbid,
	}
	
	/// <summary>
	/// Its three names match the three Mobile_ members of Scheme, but the two enums have different
	/// int values. Converting between them by cast would pair Drag (0) with None (0) rather than
	/// with Mobile_Drag.
	/// </summary>
	public enum MOBILE_SCHEMES
	{
		Drag,
		Tap,
		Hybrid,
	}
	
	/// <summary>
	/// Public, static and mutable, so any code can change it. It stays empty until Init runs;
	/// before that both lookup methods below fall through to their empty results.
	/// </summary>
	public static Dictionary<Scheme, string> mSchemeSettingStringMap = new Dictionary<Scheme, string>();
	
	/// <summary>
	/// Reverse lookup by linear scan over the dictionary's pairs, returning the key of the first
	/// value equal to name. Init gives the six schemes six distinct strings, so at most one pair
	/// can match. The comparison is ordinal and case-sensitive: "FB" does not match "fb".
	/// </summary>
	public static Scheme SettingStringToScheme( string name )
	{
		// A null name equals none of the non-null values Init stores, so it ends at Scheme.None
		// without throwing.
		foreach( KeyValuePair<Scheme, string> pair in mSchemeSettingStringMap )
		{
			if( pair.Value == name )
			{
				return pair.Key;
			}
		}
		
		// Reached on no match, on an empty dictionary before Init, and on null. Callers cannot
		// tell these cases apart from the result.
		return Scheme.None;
	}
	
	/// <summary>
	/// Forward lookup. For example Scheme.Web_RTS gives "trueRTS" after Init. Scheme.None, any
	/// scheme looked up before Init, or an id cast from an undefined int gives null.
	/// </summary>
	public static string SchemeToSettingName( Scheme scheme )
	{
		string value;
		// TryGetValue sets value to null when the key is missing, so no KeyNotFoundException can
		// escape and the bool result can be ignored.
		mSchemeSettingStringMap.TryGetValue( scheme, out value );
		
		return value;
	}
	
	/// <summary>
	/// Must run before any scheme lookup or scheme selection. Calling it again rebuilds
	/// InputMap.schemes from scratch. The dictionary entries are written with the indexer, which
	/// overwrites, so a second call does not throw on duplicate keys the way Add would.
	/// </summary>
	public static void Init() 
	{
		// Only Desktop and Handheld build schemes. Any other DeviceType leaves InputMap.schemes as
		// it was, though the dictionary below is still filled.
		if( SystemInfo.deviceType == DeviceType.Desktop )
		{
			PopulateDesktopSchemeHere();
		}
		else if( SystemInfo.deviceType == DeviceType.Handheld )
		{
			// The handheld branch ends by selecting Mobile_Hyrbid, just as the desktop branch ends
			// by selecting Web_FB.
			PopulateMobileSchemeHere();
		}
		
		// Filled after the scheme tables, and for all six schemes whatever the device, so a
		// desktop build can still name and look up the mobile schemes.
		mSchemeSettingStringMap[Scheme.Web_FB] = "fb";
		mSchemeSettingStringMap[Scheme.Web_RTS] = "trueRTS";
		mSchemeSettingStringMap[Scheme.Web_Mobile] = "webMob";
		
		// The key uses the member's own spelling, Mobile_Hyrbid, so code that looks up or compares
		// this scheme must spell it the same way.
		mSchemeSettingStringMap[Scheme.Mobile_Hyrbid] = "mHyb";
		mSchemeSettingStringMap[Scheme.Mobile_Tap] = "mTap";
		mSchemeSettingStringMap[Scheme.Mobile_Drag] = "mDrag";
	}
	
	/// <summary>
	/// Builds the three web schemes in slots 0, 1 and 2, then makes Web_FB current. Each slot gets
	/// a schemeId, a context with three strings, and a fresh KeyMap list. The list must exist
	/// before any Add call on it.
	/// </summary>
	public static void PopulateDesktopSchemeHere() 
	{

		// Walks the slots in order; it is incremented exactly twice, so it never leaves the range
		// 0 to 2.
		int curSchemeIndex = 0;
		
		// The length 3 must equal the number of schemes filled in below. A fourth block without
		// raising it would index past the end and throw IndexOutOfRangeException.
		InputMap.schemes = new ControlScheme[ 3 ];
		
		// Slot 0 holds the Web_Mobile scheme. Its id is stored as an int so the base class can
		// match it against SetSchemeFromId.
		InputMap.schemes[ curSchemeIndex].schemeId = (int)Scheme.Web_Mobile;
		// Holds the strafe, move and to-strafe strings for this scheme.
		InputMap.schemes[ curSchemeIndex].context = new ControlSchemeContextData
			{
				strafeText = "[/s.ctrl_mHyb_strafe]",
				moveText = "[/s.ctrl_mHyb_move]",
				toStrafeText = "[/s.ctrl_mHyb_to_strafe]"
			};
		// A new list per scheme, so the bindings of one scheme never leak into another.
		InputMap.schemes[ curSchemeIndex ].keyMaps = new List< KeyMap >();
		
		#region Mobile Key Setup
		// Several actions in this block list the identical code array, for example -99 for
		// PickUpCombatCard, DragCombatCard, LassoSelectUpdate and Pan. The list keeps every one of
		// them as a separate KeyMap.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllCombatCards, new [] { -97 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectCombatCard, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.PickUpCombatCard, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragCombatCard, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateStartFromNode, new [] { -93 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateStart, new [] { -93 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateUpdate, new [] { -93 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateUpdateSecondary, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateEnd, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Activate, new [] { -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllOfType, new [] { -97 }));
		// SelectShipAdd and SelectShipIndividual on the next line both contain -98. Only the extra
		// LeftShift entry in this array sets the two bindings apart.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipAdd, new [] { (int)KeyCode.LeftShift, -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipIndividual, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetAttackTarget, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ClearPrimaryTarget, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetPrimaryTarget, new [] { -92 }));
		// Letter keys here are wrapped in OneOff, while Escape, Minus and the keypad keys below
		// are passed as plain KeyCode casts. The two forms are kept distinct in the arrays.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAll, new [] { OneOff( (int)KeyCode.A ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DefaultActionSelect, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectStart, new [] { -96 }));
		// A second KeyMap for LassoSelectStart, so this action has two bindings in this scheme:
		// -96 alone, or LeftShift with -100. The same LeftShift, -100 pair is also bound to
		// ModulePickup further down.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectStart, new [] { (int)KeyCode.LeftShift, -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectUpdate, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectEnd, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectMultiMetaObjects, new [] { -95 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaBookmarkOpen, new [] { -97 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.GoBackDialog, new [] { OneOff( (int)KeyCode.Backspace ) }));
		// The same OneOff( -78 ) form is used in the other two web schemes, where it also triggers
		// the group-selection actions.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectFleetTab, new [] { OneOff( -78 ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton1, new [] { OneOff( (int)KeyCode.Q ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton2, new [] { OneOff( (int)KeyCode.W ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton3, new [] { OneOff( (int)KeyCode.E ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton4, new [] { OneOff( (int)KeyCode.R ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarSelectItem, new [] { -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarDragItem, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.OpenSpaceMoveSelectedShipsToPosition, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.OpenSpaceStrafeSelectedShipsToPosition, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateCombatNode, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateMetaNode, new [] { -99 }));
		// The same two-entry array as the second LassoSelectStart binding above.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickup, new [] { (int)KeyCode.LeftShift, -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickupSecondary, new [] { -95 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrag, new [] { -99 }));
		// The arrow keys appear here only in OneOff form. Web_FB and Web_RTS also bind them
		// plainly, for ShiftGroupSelectionLeft and ShiftGroupSelectionRight.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotate, new [] { OneOff( (int)KeyCode.LeftArrow ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotateSecondary, new [] { OneOff( (int)KeyCode.RightArrow ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrop, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Select, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.CombatObjectDrag, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaObjectDrag, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Toggle, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.UpdateHover, new [] { -91 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Deactivate, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Pan, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Zoom, new [] { -90 }));
		// Exit uses the plain Escape code here. The mobile schemes bind Escape twice, once plainly
		// for Exit and once in OneOff form for GoBackDialog.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Exit, new [] { (int)KeyCode.Escape }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMin, new [] { (int)KeyCode.Minus }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMax, new [] { (int)KeyCode.Equals }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMinSecondary, new [] { (int)KeyCode.KeypadMinus }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMaxSecondary, new [] { (int)KeyCode.KeypadPlus }));
		#endregion
		
		// Moves on to slot 1; this and the next increment must stay matched to the array length of
		// 3.
		curSchemeIndex++;
		
		// Slot 1 holds Web_FB, the scheme this method makes current at its end.
		InputMap.schemes[ curSchemeIndex ].schemeId = (int)Scheme.Web_FB;
		InputMap.schemes[ curSchemeIndex ].context = new ControlSchemeContextData
			{
				strafeText = "[/s.ctrl_fb_strafe]",
				moveText = "[/s.ctrl_fb_move]",
				toStrafeText = "[/s.ctrl_fb_to_strafe]"
			};
		// A fresh list, created before the Add calls in the region below use it.
		InputMap.schemes[ curSchemeIndex ].keyMaps = new List< KeyMap >();
		
		#region FB Key Setup
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllCombatCards, new [] { -97 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectCombatCard, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.PickUpCombatCard, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragCombatCard, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Activate, new [] { -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllOfType, new [] { -97 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipIndividual, new [] { -98 }));
		// SelectShipToggle is bound to -92 alone in this scheme; Web_RTS binds it to LeftShift
		// with -98 instead.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipToggle, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetAttackTarget, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetPrimaryTarget, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAll, new [] { OneOff( (int)KeyCode.A ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DefaultActionSelect, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.OpenSpaceMoveSelectedShipsToPosition, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.OpenSpaceStrafeSelectedShipsToPosition, new [] { -92 }));
		// MoveAndSetEndRotation takes -93, the code that Web_Mobile uses for its DragRotate
		// bindings. Web_FB has no DragRotate entries of its own.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MoveAndSetEndRotation, new [] { -93 }));
		// CancelAction is bound only in Web_FB and Web_RTS, in both cases to OneOff( S ).
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.CancelAction, new [] { OneOff( (int)KeyCode.S ) }));
		// Rectangle selection starts with Space together with -100. Web_RTS starts the same action
		// with LeftShift and -100 instead.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRectSelectionStart, new [] { (int)KeyCode.Space, -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRectSelectionUpdate, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRectSelectionEnd, new [] { -98 }));
		// Space with -98 here, against plain -98 for Select, SelectShipIndividual and others in
		// this list.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectMultiMetaObjects, new [] { (int)KeyCode.Space, -98 }));
		// The three group bindings share OneOff( -78 ) and differ only in modifier. LeftControl
		// sets the group, LeftShift adds to it, and no modifier selects it, the same as
		// SelectFleetTab.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetSelectionAsGroup, new [] { (int)KeyCode.LeftControl, OneOff( -78 ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.AddSelectionToGroup, new [] { (int)KeyCode.LeftShift, OneOff( -78 ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectGroupFromNumber, new [] { OneOff( -78 ) }));
		// Plain LeftArrow and RightArrow step through groups, while the OneOff forms of the same
		// keys rotate modules further down.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ShiftGroupSelectionLeft, new [] { (int)KeyCode.LeftArrow }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ShiftGroupSelectionRight, new [] { (int)KeyCode.RightArrow }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaBookmarkOpen, new [] { -97 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.GoBackDialog, new [] { OneOff( (int)KeyCode.Backspace ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectFleetTab, new [] { OneOff( -78 ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton1, new [] { OneOff( (int)KeyCode.Q ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton2, new [] { OneOff( (int)KeyCode.W ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton3, new [] { OneOff( (int)KeyCode.E ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton4, new [] { OneOff( (int)KeyCode.R ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarSelectItem, new [] { -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarDragItem, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateMetaNode, new [] { -99 }));
		// ModulePickupSecondary is added before ModulePickup here, the reverse of the other two
		// web schemes. The two bindings keep the same code arrays as in those schemes.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickupSecondary, new [] { -95 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickup, new [] { (int)KeyCode.LeftShift, -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrag, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotate, new [] { OneOff( (int)KeyCode.LeftArrow ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotateSecondary, new [] { OneOff( (int)KeyCode.RightArrow ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrop, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Select, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaObjectDrag, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Deactivate, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Pan, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Zoom, new [] { -90 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Exit, new [] { (int)KeyCode.Escape }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMin, new [] { (int)KeyCode.Minus }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMax, new [] { (int)KeyCode.Equals }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMinSecondary, new [] { (int)KeyCode.KeypadMinus }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMaxSecondary, new [] { (int)KeyCode.KeypadPlus }));
		#endregion
		
		
		// Moves on to the last slot, index 2.
		curSchemeIndex++;
		
		// Slot 2 holds Web_RTS. It is built and stored but not selected at the end of this method.
		InputMap.schemes[ curSchemeIndex].schemeId = (int)Scheme.Web_RTS;
		// Here the list is created before the context is set. The two assignments are independent,
		// but the list must still exist before the first Add below.
		InputMap.schemes[ curSchemeIndex ].keyMaps = new List< KeyMap >();			
		InputMap.schemes[ curSchemeIndex ].context = new ControlSchemeContextData
			{
				strafeText = "[/s.ctrl_rts_strafe]",
				moveText = "[/s.ctrl_rts_move]",
				toStrafeText = "[/s.ctrl_rts_to_strafe]"
			};
		
		#region RTS Key Setup
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllCombatCards, new [] { -97 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectCombatCard, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.PickUpCombatCard, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragCombatCard, new [] { -99 }));
		// Rectangle selection starts with LeftShift and -100 in this scheme. ModulePickup below is
		// bound to the same pair.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRectSelectionStart, new [] { (int)KeyCode.LeftShift, -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRectSelectionUpdate, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRectSelectionEnd, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Activate, new [] { -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllOfType, new [] { -97 }));
		// Toggle-select needs LeftShift with -98, while the next line selects a single ship with
		// plain -98.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipToggle, new [] { (int)KeyCode.LeftShift, -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipIndividual, new [] { -98 }));
		// Targeting moves onto -92 in this scheme: with LeftShift it sets the primary target, and
		// alone it sets an attack target.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetPrimaryTarget, new [] { (int)KeyCode.LeftShift, -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetAttackTarget, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAll, new [] { OneOff( (int)KeyCode.A ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DefaultActionSelect, new [] { -92 }));
		// Movement also uses -92: with LeftControl the ships strafe, and alone they move. -92
		// alone therefore appears in SetAttackTarget, DefaultActionSelect and
		// OpenSpaceMoveSelectedShipsToPosition.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.OpenSpaceStrafeSelectedShipsToPosition, new [] { (int)KeyCode.LeftControl, -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.OpenSpaceMoveSelectedShipsToPosition, new [] { -92 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MoveAndSetEndRotation, new [] { -93 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.CancelAction, new [] { OneOff( (int)KeyCode.S ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectMultiMetaObjects, new [] { (int)KeyCode.Space, -98 }));
		// The same three-way modifier split over OneOff( -78 ) as in Web_FB.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetSelectionAsGroup, new [] { (int)KeyCode.LeftControl, OneOff( -78 ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.AddSelectionToGroup, new [] { (int)KeyCode.LeftShift, OneOff( -78 ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectGroupFromNumber, new [] { OneOff( -78 ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ShiftGroupSelectionLeft, new [] { (int)KeyCode.LeftArrow }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ShiftGroupSelectionRight, new [] { (int)KeyCode.RightArrow }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaBookmarkOpen, new [] { -97 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.GoBackDialog, new [] { OneOff( (int)KeyCode.Backspace ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectFleetTab, new [] { OneOff( -78 ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton1, new [] { OneOff( (int)KeyCode.Q ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton2, new [] { OneOff( (int)KeyCode.W ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton3, new [] { OneOff( (int)KeyCode.E ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectContextButton4, new [] { OneOff( (int)KeyCode.R ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarSelectItem, new [] { -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarDragItem, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateMetaNode, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickup, new [] { (int)KeyCode.LeftShift, -100 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickupSecondary, new [] { -95 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrag, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotate, new [] { OneOff( (int)KeyCode.LeftArrow ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotateSecondary, new [] { OneOff( (int)KeyCode.RightArrow ) }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrop, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Select, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaObjectDrag, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Deactivate, new [] { -98 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Pan, new [] { -99 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Zoom, new [] { -90 }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Exit, new [] { (int)KeyCode.Escape }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMin, new [] { (int)KeyCode.Minus }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMax, new [] { (int)KeyCode.Equals }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMinSecondary, new [] { (int)KeyCode.KeypadMinus }));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ZoomMaxSecondary, new [] { (int)KeyCode.KeypadPlus }));
		#endregion
		
		// Selects the active scheme by id, so the value passed must equal a schemeId assigned
		// above. Web_Mobile and Web_RTS stay built but inactive until something selects them.
		InputMap.SetSchemeFromId( (int)Scheme.Web_FB );
		
	}
	
	/// <summary>
	/// Builds the three touch schemes Mobile_Drag, Mobile_Tap and Mobile_Hyrbid in slots 0 to 2,
	/// then makes Mobile_Hyrbid current. The negative codes here lie between -80 and -89, a
	/// different set from the desktop schemes. Escape is the only KeyCode used.
	/// </summary>
	public static void PopulateMobileSchemeHere() 
	{
		
		// Incremented exactly twice, matching the array length of 3 below.
		int curSchemeIndex = 0;
		
		// Replaces any earlier scheme array entirely, so the desktop and mobile tables never
		// coexist.
		InputMap.schemes = new ControlScheme[ 3 ];		
		
		#region Mobile Scheme Setup
		
		// Slot 0 holds Mobile_Drag.
		InputMap.schemes[ curSchemeIndex].schemeId = (int)Scheme.Mobile_Drag;
		// All three mobile schemes are given the same three strings.
		InputMap.schemes[ curSchemeIndex ].context = new ControlSchemeContextData
		{
			strafeText = "[/s.ctrl_mobile_strafe]",
			moveText = "[/s.ctrl_mobile_move]",
			toStrafeText = "[/s.ctrl_mobile_to_strafe]"
		};
		// A fresh list for this scheme, created before the Adds that follow.
		InputMap.schemes[ curSchemeIndex].keyMaps = new List< KeyMap >();
		
		// Zoom is bound to -86 in all three mobile schemes. Many other actions share -87 or -88 in
		// each of them.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Zoom, new [] {-86}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllCombatCards, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectCombatCard, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.PickUpCombatCard, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragCombatCard, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllOfType, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipIndividual, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateCombatNode, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateMetaNode, new [] {-87}));
		// LassoSelectStart takes -80 here and in Mobile_Hyrbid, but -82 in Mobile_Tap.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectStart, new [] {-80}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectUpdate, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectEnd, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ClearPrimaryTarget, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetPrimaryTarget, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateStartFromNode, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateStart, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateUpdate, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateEnd, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectMultiMetaObjects, new [] {-82}));
		// Escape appears twice in each mobile scheme: in OneOff form for GoBackDialog, and plainly
		// for Exit at the end of the list.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.GoBackDialog, new [] {OneOff( (int)KeyCode.Escape )}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarSelectItem, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarDragItem, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickup, new [] {-82}));
		// ModuleRotate uses -85 in every mobile scheme; no ModuleRotateSecondary binding is added
		// here.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotate, new [] {-85}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrop, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaBookmarkOpen, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Activate, new [] {-89}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Select, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.CombatObjectDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaObjectDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Toggle, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Deactivate, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Pan, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Exit, new [] {(int)KeyCode.Escape}));
		
		// Moves on to slot 1.
		curSchemeIndex++;
		
		// Slot 1 holds Mobile_Tap.
		InputMap.schemes[ curSchemeIndex].schemeId = (int)Scheme.Mobile_Tap;
		InputMap.schemes[ curSchemeIndex ].context = new ControlSchemeContextData
		{
			strafeText = "[/s.ctrl_mobile_strafe]",
			moveText = "[/s.ctrl_mobile_move]",
			toStrafeText = "[/s.ctrl_mobile_to_strafe]"
		};
		// This list is populated with the same shape of entries as Mobile_Drag, with the
		// differences noted below.
		InputMap.schemes[ curSchemeIndex].keyMaps = new List< KeyMap >();
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Zoom, new [] {-86}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllCombatCards, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectCombatCard, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.PickUpCombatCard, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragCombatCard, new [] {-87}));
		// Unlike Mobile_Drag, this scheme binds SetAttackTarget, to -81, the same code used by
		// SelectAllCombatCards and SelectAllOfType.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetAttackTarget, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllOfType, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateMetaNode, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipIndividual, new [] {-88}));
		// -82 here, where the other two mobile schemes use -80.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectStart, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectUpdate, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectEnd, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ClearPrimaryTarget, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetPrimaryTarget, new [] {-88}));
		// OpenSpaceSelectedShipsToPosition is bound only in Mobile_Tap and Mobile_Hyrbid, both to
		// -88.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.OpenSpaceSelectedShipsToPosition, new [] {-88}));
		// DragRotateStart uses -87 here, the same code as DragRotateUpdate on the next line.
		// Mobile_Drag and Mobile_Hyrbid start it with -82.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateStart, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateUpdate, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateEnd, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectMultiMetaObjects, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.GoBackDialog, new [] {OneOff( (int)KeyCode.Escape )}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarSelectItem, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarDragItem, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickup, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotate, new [] {-85}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrop, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaBookmarkOpen, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Activate, new [] {-89}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Select, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.CombatObjectDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaObjectDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Toggle, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Deactivate, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Pan, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Exit, new [] {(int)KeyCode.Escape}));
		
		// Moves on to the last slot, index 2.
		curSchemeIndex++;
		
		// Slot 2 holds Mobile_Hyrbid, the scheme this method selects at its end.
		InputMap.schemes[ curSchemeIndex].schemeId = (int)Scheme.Mobile_Hyrbid;
		InputMap.schemes[ curSchemeIndex ].context = new ControlSchemeContextData
		{
			strafeText = "[/s.ctrl_mobile_strafe]",
			moveText = "[/s.ctrl_mobile_move]",
			toStrafeText = "[/s.ctrl_mobile_to_strafe]"
		};
		InputMap.schemes[ curSchemeIndex].keyMaps = new List< KeyMap >();
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Zoom, new [] {-86}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllCombatCards, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectCombatCard, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.PickUpCombatCard, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragCombatCard, new [] {-87}));
		// This scheme swaps targeting codes against Mobile_Drag: SetPrimaryTarget takes -81 and
		// SetAttackTarget takes -88.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetPrimaryTarget, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SetAttackTarget, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectAllOfType, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectShipIndividual, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateCombatNode, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ActivateMetaNode, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.OpenSpaceSelectedShipsToPosition, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateStart, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateUpdate, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateEnd, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.DragRotateStartFromNode, new [] {-82}));
		// Shares -82 with DragRotateStart, DragRotateStartFromNode, SelectMultiMetaObjects and
		// ModulePickup in this scheme.
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MoveAndSetEndRotation, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectStart, new [] {-80}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectUpdate, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.LassoSelectEnd, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ClearPrimaryTarget, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.SelectMultiMetaObjects, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.GoBackDialog, new [] {OneOff( (int)KeyCode.Escape )}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarSelectItem, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.TBarDragItem, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModulePickup, new [] {-82}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleRotate, new [] {-85}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.ModuleDrop, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaBookmarkOpen, new [] {-81}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Activate, new [] {-89}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Select, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.CombatObjectDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.MetaObjectDrag, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Toggle, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Deactivate, new [] {-88}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Pan, new [] {-87}));
		InputMap.schemes[curSchemeIndex].keyMaps.Add(new KeyMap((int)ACTION_TYPE.Exit, new [] {(int)KeyCode.Escape}));

		#endregion
		
		// Makes Mobile_Hyrbid current through its int id. Mobile_Drag and Mobile_Tap remain in the
		// array for later selection.
		InputMap.SetSchemeFromId( (int)Scheme.Mobile_Hyrbid );
	}
}
