/*
 * Collects drag points into a lasso polygon, draws it as line shapes cloned from a template loaded
 * asynchronously, and tests points against it. Points can arrive before the template loads;
 * OnLassoLoad then builds lines for every point so far, and later calls add only the missing
 * segments. A new point must lie more than 20 units from the previous one. The lasso closes once a
 * new segment crosses an earlier one, and AddPoint rejects points after that until Clear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Core.Math;
using Lib.Engine.Entity;
using Game.Entity;
using UnityEngine;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;

public class Lasso : Disposable
{
   // -----private member vars
   private const float MINIMUM_DRAG_DISTANCE = 20.0f;

   private List<Vector2> mPoints;
   private List<GfxShape> mLines;
   private GfxShape mLineTemplate;
   private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(Lasso));
    private bool mIsInitialised = false;
   private bool mLassoClosed;
   #region Properties
   public bool LassoClosed { get { return mLassoClosed; } }
   #endregion

   #region Initialisation Methods

   public void Init()
   {
       mPoints = new List<Vector2>();
       mLines = new List<GfxShape>();
       Singleton<Gfx>.Inst.CreateShape("ui/shapes/linelasso/descriptor.txt", "shipsbot", Call<GfxShape>.Make(OnLassoLoad));
   }

   protected void OnLassoLoad(GfxShape shape)
   {
    	DebugUtils.Assert(shape != null, "Lasso Shape is Null");
       mLineTemplate = shape;
       mIsInitialised = true;
       // Catches up on points that arrived before the template finished loading.
       UpdateLines();
   }
   #endregion

   #region Dispose
   public override void Dispose()
   {
       base.Dispose();

       mIsInitialised = false;
      mPoints = null;
	  mLassoClosed = true;
      if (mLines != null)
          DestroyLines();
      mLines = null;
       if (mLineTemplate != null)
           mLineTemplate.Dispose();
       mLineTemplate = null;
   }
   #endregion

    #region Private Methods

    /// <summary>
    /// Disposes each line shape before removing it from the list.
    /// </summary>
    private void DestroyLines()
    {
        while (mLines.Count > 0)
        {
            mLines[0].Dispose();
            mLines.RemoveAt(0);
        }
    }
    #endregion

    #region Public Methods
    public void Clear()
   {
       mPoints.Clear();
      DestroyLines();
      mLassoClosed = false;
   }
   public bool AddPoint(Vector2 point)
   {
      if(mLassoClosed)
         return false;

      if(mPoints.Count == 0 || Vector2.Distance(point, mPoints[mPoints.Count-1]) > MINIMUM_DRAG_DISTANCE)
      {
         mLassoClosed = DoesThisPointCloseLoop(point);

         //Always add Point even if the loop is complete
         mPoints.Add(point);

           // Before the template loads, points are only stored; drawing happens in OnLassoLoad.
           if (!mIsInitialised)
               return true;

         if(mPoints.Count > 2)
            UpdateLines();
         return true;
      }

      return false;
   }
    public bool DoesThisPointCloseLoop(Vector2 point)
    {
        if (mPoints.Count < 1)
            return false;

        // Each earlier segment from point i-1 to i is tested against the new segment from the last
        // point to this point. With 4 points, segments 0-1 and 1-2 are tested, but not 2-3, which
        // shares the last point.
        for (int i = 0; i < mPoints.Count - 1; ++i)
        {
            if (i > 0 && mPoints.Count > 2 && MathUtils.CrossOverCheck(point, mPoints[mPoints.Count - 1], mPoints[i], mPoints[i - 1]))
            {
                return true;
            }
        }
        return false;
    }
    
    private void UpdateLines()
   {
       if (!mIsInitialised)
           return;

	  DebugUtils.Assert(!IsDisposed, "Lasso Is Disposed");
	  if (IsDisposed)
		  return;
	  
	  DebugUtils.Assert(mPoints != null, "mPoints is Null");
      if (mPoints == null)
          return;

	  DebugUtils.Assert(mLines != null, "mLines is Null");
      if (mLines == null)
          return;

	  DebugUtils.Assert(mLineTemplate != null, "mLineTemplate is Null");
      if (mLineTemplate == null)
          return;

      if (mPoints.Count - 1 == mLines.Count) //we are already up to date
         return;

      // Lines run one per consecutive pair, so n points need n-1 lines, and only those from index
      // mLines.Count onward are built.
      int startingIndex = mLines.Count;

      // More lines than segments means the lists are out of step, so all lines are rebuilt from
      // the start.
      if(startingIndex > mPoints.Count - 1)
      {
         log.Warn("Lasso Lines Array is corrupt. Recreating");
         DestroyLines();
         startingIndex = 0;
      }

      for (int j = startingIndex; j < mPoints.Count - 1; j++)
      {
         GfxShape tempLine = mLineTemplate.Clone();
         Vector2 p1 = mPoints[j];
         Vector2 p2 = mPoints[j+1];
         tempLine.SetLine(p1.x, p1.y, p2.x, p2.y);
         mLines.Add(tempLine);
      }
   }

   public bool IsPointInLasso(Vector2 point)
   {
      // Uses every stored point as the polygon, including the point that closed the loop.
      return MathUtils.IsPointInPolygon(point, mPoints);
   }
   #endregion


}
