using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using UnityEngine;

namespace Lib.Engine.Graphics.Fx
{
  /// <summary>
  /// Fx Trails
  /// </summary>
  public class FxTrail
  {
    
    /// <summary>
    /// Object descriptor.    
    /// </summary>
    public FxObjectEventDescrTrail Descr;

    private FxTrailAtlasInstance mFxTrailAtlasInstance;

    private FxObject mFxObject;

    private int mQuadIndex;
    private int mBufferSwapIndex;

    private float mIntensityMultiplier;

    private Vector3 LastPosition;

    private Vector3 LastDirection;

    /// <summary>
    /// Instantiates a new instance of <see cref="FxTrail" />.
    /// </summary>
    public FxTrail()
    {
    }

    /// <summary>
    /// Initialize the trail with a descriptor.
    /// </summary>
    /// <param name="descr">The descriptor to read from.</param>
    public void Init(FxObjectEventDescr descr, FxObject fxo)
    {
      Descr = descr as FxObjectEventDescrTrail;
      mFxObject = fxo;
      // -1 means no quad is allocated, so Update allocates one on its next call.
      mQuadIndex = -1;
      mBufferSwapIndex = -1;
      mIntensityMultiplier = 0.0f;
      if (Descr.TrailAtlasInstance == null)
        Descr.InitTrailAtlasInstance();

      // Each trail writes into the instance of the viewport its object renders in.
      mFxTrailAtlasInstance = (fxo.Flags & FxObject.Flag.UseViewport1) == 0 ? Descr.TrailAtlasInstance : Descr.TrailAtlasInstance1;
      RestartTrail(fxo);
    }

    /// <summary>
    /// Reset to be pooled for fast reuse later.
    /// </summary>
    public void Reset()
    {
      this.mFxTrailAtlasInstance = null;
      this.Descr = null;
      this.mFxObject = null;
    }

    private void RestartTrail(FxObject fxo)
    {
      LastPosition = new Vector3(fxo.PosX, fxo.PosY, fxo.PosZ);
      LastDirection = new Vector3(fxo.DirX, fxo.DirY, 0.0f);
    }

    /// <summary>
    /// Updates a trail.
    /// </summary>
    /// <param name="dt"></param>
    public void Update(float dt)
    {
      // A negative index makes this update start a new quad instead of stretching the current one.
      if (FxManager.ShouldCreateNewTrailQuad)
        mQuadIndex = -1;

      // A swap resets the instance's quad count to zero, so the old index would point at a quad
      // handed to another trail.
      if (mBufferSwapIndex != mFxTrailAtlasInstance.BufferSwapIndex)
      {
        mBufferSwapIndex = mFxTrailAtlasInstance.BufferSwapIndex;
        mQuadIndex = -1;
      }

      // Fades in over 1 / FadeInTimeSpeed seconds, e.g. 0.5 s at a speed of 2.
      mIntensityMultiplier += dt * Descr.FadeInTimeSpeed;
      if (mIntensityMultiplier > 1.0f)
        mIntensityMultiplier = 1.0f;

      float intensity = mFxObject.Intensity * mIntensityMultiplier;

      if (mQuadIndex < 0)
      {
        // A new quad's trailing edge is fixed at the previous position. SetQuad then keeps moving
        // its leading edge.
        mQuadIndex = mFxTrailAtlasInstance.AllocQuad(LastPosition, LastDirection, Descr.Width, intensity, Descr.UVDataLeft, Descr.UVDataRight);
      }

      Vector3 lastLastPosition = LastPosition;

      LastPosition = new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ);

      // If the object has not moved, this is zero and the leading edge collapses to a single
      // point.
      LastDirection = LastPosition - lastLastPosition;

      mFxTrailAtlasInstance.SetQuad(mQuadIndex, LastPosition, LastDirection, Descr.Width, intensity);
    }

  } // eof class FxTrail
} // eof Lib.Engine.Graphics.Fx.FxTrail
