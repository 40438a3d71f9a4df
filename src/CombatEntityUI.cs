/*
 * Draws a ship's health, shield and background bars under its position, plus an optional
 * group-number badge and label placed before the bars' left edge. Init asks the Gfx singleton for
 * the health shape, and OnLoadHealthBar clones the shield and background bars from it and marks
 * the bars loaded. SetGroupNumber requests the two badge shapes and creates the label on its first
 * call. SetPos, SetHeight and ShowSelectionRectangle only store state. UpdateHealth lays
 * everything out from that state, and does nothing until the bars are both loaded and visible.
 */
using UnityEngine;
using Lib.Engine;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Descriptor;
using Lib.Engine.GameData;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Combat;
using Game.Controllers;
using Game.Controllers.Combat;

public class CombatEntityUI : Lib.Core.Process.Disposable {
	
	public enum CombatEntityType{
		Player,
		Enemy,
	}
	
	//offset the Y from the center of the ship.
	public float OffsetY = -30f;
	
	//width of the health bar (unity coords, will auto scale)
	public float HealthWidth = 80f;
	//height of the health bar (unity coords, will not scale, shield bar will be under it so thicker bars will overlap
	public float HealthHeight = 5f;
	//space between hp bars (unity coords, will not scale)
	public float Padding = 1f;
	
	public float OffsetX;
	
	/// <summary>
	/// Badge size in screen pixels; UpdateHealth multiplies it by Gfx ScreenToWorldX to get world
	/// units.
	/// </summary>
	public float GroupSize = 16f;
	
	public Color ShieldColor = new Color(130f/255f, 230/255f, 255/255f);
	public Color EnemyColor = new Color(255/255f, 0.335f, 2/255f);
	public Color PlayerColor = new Color(37/255f, 191/255f, 255/255f);
		
	
	/// <summary>
	/// Picks mColor from PlayerColor or EnemyColor. The health bar takes the colour now if it is
	/// loaded, otherwise OnLoadHealthBar applies it later, so this can be set before or after
	/// loading. The shield keeps ShieldColor either way.
	/// </summary>
	public CombatEntityType EntityType{
		get{
			return mEntityType;
		}
		set{
			mEntityType = value;
			
			if (mEntityType == CombatEntityType.Player){
				mColor = PlayerColor;
			}
			else if (mEntityType == CombatEntityType.Enemy){
				mColor = EnemyColor;
			}
			
			if (mHealthBar != null)
				mHealthBar.SetColorIgnoreAlpha(mColor);
		}
	}
	
	private GfxShape mBackgroundBar = null;
	
	private GfxShape mHealthBar = null;
	
	private GfxShape mShieldBar = null;
	
	private GfxShape mGroupShape = null;
	
	private GfxShape mGroupSelectedShape = null;
	
	private GfxText mGroupLabel = null;
	
	/// <summary>
	/// Chooses which of the two badge shapes UpdateHealth shows; it is written only through
	/// ShowSelectionRectangle.
	/// </summary>
	private bool mSelected = false;
	
	private Color mColor = Color.white;
	
	/// <summary>
	/// True once OnLoadHealthBar has created all three bars; UpdateHealth depends on it because it
	/// calls into the bars without null checks.
	/// </summary>
	private bool mIsLoaded = false;
	
	/// <summary>
	/// Makes SetGroupNumber create the badge shapes and label once; it is set even if CreateText
	/// returned null.
	/// </summary>
	private bool mGroupLabelLoaded = false;
	public override void Dispose() {
		
		base.Dispose();
		SafeDispose(ref mBackgroundBar);
		SafeDispose(ref mHealthBar);
		SafeDispose(ref mShieldBar);
		SafeDispose(ref mGroupShape);
		SafeDispose(ref mGroupSelectedShape);
		SafeDispose(ref mGroupLabel);
	}
	
	
	
	/// <summary>
	/// Ship height from SetHeight; UpdateHealth lowers the bars by half of it to reach the ship's
	/// lower edge.
	/// </summary>
	private float mHeight = 0f;
	private Vector3 mPos = new Vector3();
	private CombatEntityType mEntityType = CombatEntityType.Player;
	
	private bool mVisible = false;
	
	/// <summary>
	/// Hides the bars and requests the health shape on the ui1 layer if none exists yet. The shape
	/// arrives through OnLoadHealthBar, so UpdateHealth draws nothing until then.
	/// </summary>
	public void Init(){
		mIsLoaded = false;
		Visible = false;
		
		if (mHealthBar == null){
			 Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.CreateShape("ui/shapes/shiphealth/smallhealth.txt", "ui1", Call<GfxShape>.Make(OnLoadHealthBar), 0);	
		}
	
	}
	
	// Ship's group number
	public void OnLoadGroupShape(GfxShape shape){
		// A null shape leaves the badge unset, and UpdateHealth then skips the whole badge block.
		if (shape != null){
			mGroupShape = shape;
			mGroupShape.Visible = false;
		}
	}
	
	public void OnLoadGroupSelectedShape(GfxShape shape){
		if (shape != null){
			mGroupSelectedShape = shape;
			mGroupSelectedShape.Visible = false;
		}
	}
	
	/// <summary>
	/// The one loaded shape becomes the health bar and is cloned for the shield (ui1 layer) and the
	/// background (ui layer). Each bar takes the Visible value that was set before the load
	/// finished.
	/// </summary>
	public void OnLoadHealthBar(GfxShape shape){
		if (shape != null){
			mHealthBar = shape;
			mShieldBar = shape.Clone("ui1");
			mBackgroundBar = shape.Clone("ui");
			
			mBackgroundBar.SetColorIgnoreAlpha(Color.black);
			mHealthBar.SetColorIgnoreAlpha(mColor);
			mShieldBar.SetColorIgnoreAlpha(ShieldColor);

			mBackgroundBar.Visible = mVisible;
			mHealthBar.Visible = mVisible;
			mShieldBar.Visible= mVisible;
			mIsLoaded = true;
		}
		
	}
	
	/// <summary>
	/// The Vector2 converts to a Vector3 with z set to 0.
	/// </summary>
	public void SetPos(Vector2 worldPos){
		mPos = worldPos;
	}
	
	/// <summary>
	/// health and shield are fractions of the full bar: with HealthWidth 80, a health of 0.5 ends
	/// the health bar 40 units after its start. A health of 0 or less hides everything. Only the
	/// Visible setter shows the bars again, so a later positive health does not bring them back.
	/// </summary>
	public void UpdateHealth(float health, float shield){
		if (health <= 0)
			Visible = false; // hide bars if ship is dead
		if (mVisible && mIsLoaded){
			float padding =    Padding;  //px
			float padding2 =  Padding; //py
			float healthWidth = HealthWidth; 
			float healthHeight = HealthHeight; 
			Vector3 barPos = mPos;
					
			barPos.y -= mHeight/2; //offset half way to the bottom of the ship
			barPos.y += OffsetY;   //offset pixels
			
			// Shifts left by half the width so the full bar is centred on the ship in x.
			barPos.x -= healthWidth/2;
			
			float curX = barPos.x;
			float curY = barPos.y;
	
			
			//bg bar
			float barWidth = healthWidth;
			// The background spans both bars plus three paddings: with the defaults 5 and 1 this
			// is 5*2 + 1*3 = 13.
			float barHeight = healthHeight*2+padding2*3;

			float endX = curX+barWidth;
			
			mBackgroundBar.SetWidth(barHeight);
			// Centre line of the background: with the defaults, curY - 2 + 6.5 = curY + 4.5.
			float backgroundY = curY - padding2*2 + barHeight/2;
			
			float backgroundX = curX - padding;
			// The background extends one padding past each end of the full bar width.
			mBackgroundBar.SetLine(backgroundX, backgroundY, endX+padding, backgroundY);
			
			//hp
			endX = curX+healthWidth*health;
			
			mHealthBar.SetWidth(HealthHeight);
			mHealthBar.SetLine(curX, curY, endX, curY);
			//shield
			endX = curX+healthWidth*shield;
			
			// The shield line sits one bar height plus one padding from the health line: 6 units
			// with the defaults.
			curY += HealthHeight + padding2;
			mShieldBar.SetWidth(HealthHeight);
			mShieldBar.SetLine(curX, curY, endX, curY);
			
			if (mGroupShape != null && mGroupSelectedShape != null && mGroupLabel != null){
				// Converts the pixel-based badge size and label scale to world units.
				float xPixelToUnit = Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.ScreenToWorldX;

				float groupSize = GroupSize*xPixelToUnit;
				
				float curXOffset = groupSize/2; //offset from the bars x origin to group box x origin
				float curYOffset = groupSize/2 - barHeight/2; //offset from the bars y origin to group box y origin
				
				// The badge ends exactly at the background's left edge.
				float fromX = backgroundX - groupSize;
				float fromY = backgroundY + curYOffset;

				// Only one badge variant shows, chosen by mSelected. This re-shows a badge after
				// the Visible setter has hidden both.
				mGroupShape.Visible = !mSelected;
				mGroupSelectedShape.Visible = mSelected;
				
				mGroupShape.SetWidth(groupSize);
				mGroupShape.SetLine(fromX, fromY, fromX + groupSize, fromY);
				
				mGroupSelectedShape.SetWidth(groupSize);
				mGroupSelectedShape.SetLine(fromX, fromY, fromX + groupSize, fromY);
				
				float halfTextWidth = mGroupLabel.Width/2;
				// Centres the label in x on the badge and lowers it in y by half the badge size;
				// curXOffset equals groupSize/2.
				fromX = fromX + curXOffset - halfTextWidth;
				fromY = fromY - curXOffset;
				mGroupLabel.SetPosition(fromX, fromY);
				mGroupLabel.Scale = xPixelToUnit;
			}
		}
	}
	
	public void SetHeight(float height){
		mHeight = height;
	}
	
	/// <summary>
	/// Only records the flag; the badges change on the next UpdateHealth.
	/// </summary>
	public void ShowSelectionRectangle(bool value){
		if (mSelected == value)
			return;
		mSelected = value;
	}
	
	
	/// <summary>
	/// The bars and the label follow the value, but both badge shapes are hidden here regardless.
	/// UpdateHealth shows the right badge again while the bars are visible.
	/// </summary>
	public bool Visible{
		get{
			return mVisible;
		}
		set{
			mVisible = value;
			if (mBackgroundBar != null)
				mBackgroundBar.Visible = mVisible;
			if (mHealthBar != null)
				mHealthBar.Visible = mVisible;
			if (mShieldBar != null)
				mShieldBar.Visible = mVisible;
			
			if (mGroupShape != null)
				mGroupShape.Visible = false;
			if (mGroupSelectedShape != null)
				mGroupSelectedShape.Visible = false;
			if (mGroupLabel != null)
				mGroupLabel.Visible = mVisible;
		}
	}
	
	public void SetGroupNumber(int groupNum){		
		// Nothing is created during a combat replay or an active tutorial. In that case
		// mGroupLabelLoaded stays false, so the check runs again on the next call.
		if (!mGroupLabelLoaded && !(Lib.Core.Utils.Singleton<Game.Entity.RootView>.Inst.CombatControl is Game.Controllers.CombatReplayController) && (Lib.Core.Utils.Singleton<Game.Entity.RootView>.Inst.TutorialState != Game.Entity.RootView.TutorialStateType.Active)){
			Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.CreateShape("ui/shapes/shipcombatui/shipgroup_normal_unity.txt", "ui2",Call<GfxShape>.Make(OnLoadGroupShape), 0);
			Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.CreateShape("ui/shapes/shipcombatui/shipgroup_selected_unity.txt", "ui2",Call<GfxShape>.Make(OnLoadGroupSelectedShape), 0);
			mGroupLabel = Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.CreateText(null, "Titilium Semibold", 18, "ui1");
			if (mGroupLabel != null){
				mGroupLabel.Color = Color.white;
				mGroupLabel.SetText(string.Empty);
			}
			mGroupLabelLoaded = true;
			
		}
		
		// A group number of 0 or less leaves the previous text, which is empty at creation.
		if (mGroupLabel != null && groupNum > 0){
			mGroupLabel.SetText(groupNum.ToString());
		}
	}
	
	public void SetSelectionRectColor(Color col){
	}
	
	
	
}
