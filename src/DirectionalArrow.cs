/*
 * Draws an arrow between two points, using a shape loaded asynchronously onto the shipsbot layer.
 * SetStartAndEnd clamps the length, derives the thickness from it and records whether the arrow is
 * long enough. Until the shape loads, every call is ignored.
 */
using Game.Entity;
using Game.Entity.Combat;
using Game.Visual;
using Game.Entity.Base;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Engine.Descriptor;
using Lib.Engine.Graphics.Display;
using Lib.Engine.GameData;
using UnityEngine;
using Game.Controllers.Combat;
using Game.Descriptor;

public class DirectionalArrow{

	private GfxShape mArrowShape = null;
	private bool mValidLength = false;
	public bool ValidLength{
		get{
			return mValidLength;
		}
	}
	
	/// <summary>
	/// Below MIN_LENGTH the arrow is flagged invalid. Beyond MAX_LENGTH the end point is pulled
	/// back to that distance.
	/// </summary>
	private const float MIN_LENGTH = 150f;
	private const float MAX_LENGTH = 300f;
	
	public bool dullUnderMinLength = true;
	public float widthToHeightRatio = 0.5f; 
	
	public void Init(bool tail = true){
		string arrowShapeURL = "ui/shapes/directionarrow/descriptor.txt";
		if (!tail)
			arrowShapeURL = "ui/shapes/directionarrow_notail/descriptor.txt";
		Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.CreateShape(arrowShapeURL, "shipsbot", Call<GfxShape>.Make(onArrowLoad), 0);
	}
	
	public void Dispose(){
		if (mArrowShape != null){
			mArrowShape.Dispose();
			mArrowShape = null;			
		}
	}
	
	protected void onArrowLoad(GfxShape shape){
		mArrowShape = shape;
	}
	
	public bool Visible{
		get{
			return mArrowShape != null && mArrowShape.Visible;
		}
		set{
			if (mArrowShape != null)
				mArrowShape.Visible = value;
		}
	}
	
	public void SetStartAndEnd(Vector2 start, Vector2 end){
		if (mArrowShape != null){
			Vector2 diff = end - start;
			float length = diff.magnitude;
			if(length < MIN_LENGTH)
			{
				if(dullUnderMinLength)
				{
					// With dulling off, a short arrow keeps whatever colour it had before.
					mArrowShape.Color = new Color(1.0f,1.0f,1.0f, 0.3f);
				}
				mValidLength = false;
			}else
			{
				mArrowShape.Color = new Color(1.0f,1.0f,1.0f, 1.0f);
				mValidLength = true;
			}
			// Example: a drag of 400 is cut to 300 along the same direction, which gives a width
			// of 300 * 0.5 = 150.
			if(length > MAX_LENGTH)
			{	
				length = MAX_LENGTH;
				diff.Normalize();
				
				end.x = start.x + diff.x*MAX_LENGTH;
				end.y = start.y + diff.y*MAX_LENGTH;
			}
			
			mArrowShape.SetLine(start.x,start.y,end.x,end.y);
			mArrowShape.SetWidth(length*widthToHeightRatio);
		}
	}
}
