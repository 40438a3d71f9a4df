/*
 * Runs pooled visual-effect objects and their sprites. An FxObject moves by straight velocity,
 * along a random Hermite curve or with its parent's position, fires timed sequencer events from
 * its descriptor as TimeToLive counts down, and on expiry can spawn a hit or miss follow-up
 * effect. Projectile effects need Reset first, because InitFromProjectileState and ProcessState
 * read the descriptor it stores; Update then advances one time step and drives UpdateEvents or
 * UpdateLensFlare. Paths, sprites, trails and swarms come from FxManager's static pools and go
 * back through Dispose, while CleanDeadSprites prunes dead sprites. FxSprite holds per-sprite
 * random offset, scale, rotation and lifetime and registers itself with a sprite atlas instance.
 */
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;
using Lib.Engine.Audio;
using game.combat.comms;
using UnityEngine;

/**
* FxObject is just a container of FxSprites and some common logic.
*
* @see FxManager, FxObjectDescriptor, VisualEffect
*
*/
namespace Lib.Engine.Graphics.Fx
{
  public class FxObject:TaldevexObject
  {
    /// <summary>
    /// Bit flags. The death-type and target bits decide what Update spawns when the object expires,
    /// and DeathTypeCustom is both death bits together, so one mask clears or tests either.
    /// </summary>
    [System.Flags]
    public enum Flag
    {
      None = 0,
      Dead = 0x01,
      LensFlare = 0x02,
      DeathTypeHit = 0x04,
      DeathTypeDistance = 0x08,
      UseViewport1 = 0x10, // child sprites will use the atlas instance 1, which is in Viewport[1].Sprites
      TargetShielded = 0x20,
      TargetShip = 0x40,
      SpriteUseObjectTime = 0x80,
      HasDeadSprites = 0x100,
      ShowWhenParentDead = 0x200, // keep showing the effect even if the parent fx object is gone (weapons like carbine, sniper are using this )
      TrackParentPosition = 0x400, // used for trails
      
      DeathTypeCustom = DeathTypeHit | DeathTypeDistance,
      
      FlagsPassedToFxObjects = TargetShielded
    }

    /// <summary>
    /// Static scratch buffer shared by every FxObject: CleanDeadSprites swaps it with Sprites, so
    /// two objects must not be cleaned at the same time.
    /// </summary>
    static private List<FxSprite> mTempSpriteList = new List<FxSprite>();
  
    /// <summary>
    /// The new modifier hides the base class field, so code holding a TaldevexObject reference
    /// reads the base Flags and not these bits.
    /// </summary>
    new public FxObject.Flag Flags;

    public List<FxSprite> Sprites = new List<FxSprite>();
    public bool     InViewFrustum;    // if true, at least 1 sprite is visible in the viewport      
      
    public float    PosX = 0;         // world space
    public float    PosY = 0;
    public float    PosZ = 0;

    public float    DirX = 0;         // world space
    public float    DirY = 0;

    /// <summary>
    /// TimeToLive counts down to zero in Update, while TotalLiveTime keeps the starting span, and
    /// their ratio gives the progress along mPath.
    /// </summary>
    public float    TimeToLive = 0;
    public float    TotalLiveTime = 0;

    /// <summary>
    /// Seconds of sequencer time compared with each event's Time; a TimeAdjust event can move it
    /// backwards or forwards.
    /// </summary>
    public float    SequencerTime = 0;

    public uint     Id = 0;
    public uint     InternalId = 0;

    /// <summary>
    /// InternalId of the effect this one follows or reads Intensity from; 0 means no parent.
    /// </summary>
    public uint ParentInternalId = 0;
    public FxTrail  Trail = null;
    public FxSwarm  Swarm = null;
    /// <summary>
    /// Holds the fractional count of world-event particles carried between frames.
    /// </summary>
    public float    EmissionRate = 0;
    public float    Intensity = 1.0f;
    /// <summary>
    /// Curved flight path taken from FxManager.FreeHermite2ds; while null, the object moves by
    /// DirX/DirY instead.
    /// </summary>
    public Hermite2d mPath = null;
    protected FxObjectDescr mDescriptor = null;
    
    /// <summary>
    /// When above zero, the hit or miss effect spawned on death gets Intensity = ModAoESize * 0.05,
    /// so 40 gives 2.0.
    /// </summary>
    public float ModAoESize = 0;
    
    // maintain references to objects created by sequencer events
    private SoundObject mFlyingSound = null;
    /// <summary>
    /// Index of the first sequencer event not yet reached; UpdateEvents resumes here and stops at
    /// the first event outside the current time window, which relies on Events being ordered by
    /// Time.
    /// </summary>
    private int mNextEventToProcessIndex = 0;


    //-----------------------------

    public FxObjectDescr Descr { get { return mDescriptor; } }


    /// <summary>
    /// Places the descriptor's flying-sound parameters at the object's position (z = 0) and adds
    /// both handlers to their OnPlay list before playing, so the played SoundObject is stored and
    /// moved to the current position.
    /// </summary>
    public void PlayFlyingSound()
    {
      if (mDescriptor.SoundInitParams_Flying != null)
      {
        mDescriptor.SoundInitParams_Flying.SetPos(new Vector3(PosX, PosY, 0));

        mDescriptor.SoundInitParams_Flying.OnPlay.Add(OnFlyingSoundPlayed);
        mDescriptor.SoundInitParams_Flying.OnPlay.Add(OnFlyingSoundPosChanged);

        Singleton<AudioEngine>.Inst.Play(mDescriptor.SoundInitParams_Flying);
      }
    }
    
    /// <summary>
    /// Stops any sound already held before storing the new one, so at most one flying sound stays
    /// attached; passing null just stops and clears it.
    /// </summary>
    private void OnFlyingSoundPlayed(SoundObject so = null)
    {
      if (mFlyingSound != null){
        mFlyingSound.Stop();
      }
      mFlyingSound = so;
    }

    /// <summary>
    /// Update calls this every step while the descriptor has flying-sound parameters, keeping the
    /// sound at PosX/PosY.
    /// </summary>
    private void OnFlyingSoundPosChanged(SoundObject so = null)
    {
      if (mFlyingSound != null){
        mFlyingSound.Position = new Vector3(PosX, PosY, 0);
      }
    }

    private void StopFlyingSound()
    {
      OnFlyingSoundPlayed(null);
    }

    /// <summary>
    /// Marks the object Dead and returns its path, sprites, trail and swarm to their pools; trail
    /// and swarm are Reset before going back, and every field is nulled so a later Dispose or Reset
    /// cannot release them twice.
    /// </summary>
    public void Dispose(FxManager fxm)
    {
      Flags |= FxObject.Flag.Dead;
      
      if (mPath != null)
      {
        FxManager.FreeHermite2ds.Free(mPath);
        mPath = null;
      }
      for (int i=0, e=Sprites.Count; i<e; i++)
      {
        fxm.DisposeFxSprite(Sprites[i]);
      }
      Sprites.Clear();
      if (Trail != null)
      {
        Trail.Reset();
        FxManager.FreeTrails.Free(Trail);
        Trail = null;
      }
      if (Swarm != null)
      {
        Swarm.Reset();
        FxManager.FreeSwarms.Free(Swarm);
        Swarm = null;
      }
    }
    
    /// <summary>
    /// Prepares a pooled object for a new descriptor: position zero, direction (1, 0), full
    /// intensity, no path, trail, swarm or parent, sequencer rewound, and flags copied from the
    /// descriptor or None when desc is null. TimeToLive, TotalLiveTime, InternalId, ModAoESize and
    /// Sprites are not touched here.
    /// </summary>
    public void Reset(FxObjectDescr desc, uint id)
    {
      mDescriptor = desc;
      
      PosX = 0;        
      PosY = 0;      
      PosZ = 0;        
      DirX = 1;        
      DirY = 0;        
  
      InViewFrustum = true;
      EmissionRate = 0;
      Intensity = 1;

      Id = id;
      SequencerTime = 0;
      mPath = null;
      Trail = null;
      Swarm = null;
      ParentInternalId = 0;
      mNextEventToProcessIndex = 0;
      
      Flags = desc == null ? FxObject.Flag.None : (FxObject.Flag) desc.Flags;
      
      mFlyingSound = null;
    }
    
    
    /// <summary>
    /// Copies live sprites into the scratch list in their original order, disposes dead ones
    /// through the manager, then swaps the two lists so no new list is allocated; the scratch
    /// capacity is grown first to avoid resizing while adding.
    /// </summary>
    public void CleanDeadSprites(FxManager fxm)
    {
      Flags &= ~FxObject.Flag.HasDeadSprites;
      mTempSpriteList.Clear();
      if (mTempSpriteList.Capacity < Sprites.Count)
        mTempSpriteList.Capacity = Sprites.Count;
      for (int i=0; i<Sprites.Count; i++)
      {
        if ((Sprites[i].Flags & FxSprite.Flag.Dead) == 0)
        {
          mTempSpriteList.Add(Sprites[i]);
        }
        else
        {  
          fxm.DisposeFxSprite(Sprites[i]);
        }
      }
      List<FxSprite> list = Sprites;
      Sprites = mTempSpriteList;
      mTempSpriteList = list;
    }

    /**
    * Initializes the object with TTL @param timeToLive
    * and position @param posx and @param posy
    */
    public void Init(float timeToLive, float posx, float posy)
    {
      PosX = posx;
      PosY = posy;
      // A tiny non-zero direction gives a defined heading without visibly moving the object.
      DirX = 0;
      DirY = -0.0001f;
      TimeToLive = timeToLive;
      TotalLiveTime = timeToLive; // for particle generation, etc.
    }

    /// <summary>
    /// Places a projectile mid-flight from server state. Start and target are turned into iso
    /// coordinates and interpolated by progress, and height is shown by subtracting z *
    /// ViewAngleSin from Y. Direction becomes a velocity that reaches the target when TimeToLive
    /// runs out. Example: start x 0, target x 100, progress 0.25, timeToTarget 2 gives PosX 25 and
    /// DirX (100 - 25) / 2 = 37.5 per second.
    /// </summary>
    public void InitFromProjectileState(FxObjectDescr desc, ProjectileState projState, FxManager fxManager)
    {
      TimeToLive = projState.timeToTarget;
      TotalLiveTime = TimeToLive;
      Vector2 startPos = FxManager.mIso.serverToIsoCoords(projState.startX, projState.startY);
      Vector2 targetPos = FxManager.mIso.serverToIsoCoords(projState.targetX, projState.targetY);
      float dx = targetPos.x - startPos.x;
      float dy = targetPos.y - startPos.y;
      float dz = projState.targetZ - projState.startZ;
      float currx = startPos.x + dx * projState.progress;
      float curry = startPos.y + dy * projState.progress;
      float currz = projState.startZ + dz * projState.progress;
      
      PosX = currx;
      PosY = curry - currz * FxManager.ViewAngleSin;
      DirX = targetPos.x - currx;
      DirY = targetPos.y - curry - (projState.targetZ - currz) * FxManager.ViewAngleSin;
      DirX = DirX / TimeToLive;
      DirY = DirY / TimeToLive;
      
      // start with a small update because in lots of cases it fixes
      // trail flickering bugs
      Update(0.001f, fxManager);
      // After the small Update, Pos + Dir * TimeToLive is still the projected target, because
      // Update moved the object and shortened TimeToLive by the same 0.001 s.
      if (desc.Curvature > 0.01f)
      {
        InitPath(desc, PosX + DirX*TimeToLive, PosY + DirY*TimeToLive);
      }

      // Expiry by distance is the default; the hit effect is chosen only when the server reports a
      // hit and the descriptor has a Hit effect to spawn.
      Flags |= FxObject.Flag.DeathTypeDistance;
      if (projState.state == ProjectileState.ExplosionState.Hit && mDescriptor.Hit != null)
      {
        Flags &= ~FxObject.Flag.DeathTypeCustom;
        Flags |= FxObject.Flag.DeathTypeHit;      
      }
      if (projState.targetIsShipSpecified && projState.targetIsShip)
      {
        Flags |= FxObject.Flag.TargetShip;
      }
      // The effect starts invisible; Update sets Intensity back to 1 once the object named by
      // ParentInternalId can no longer be found.
      if (projState.parentProjectileIdSpecified
      && (Flags & FxObject.Flag.ShowWhenParentDead) != 0)
      {
        this.Intensity = 0;
      }
    }


    /// <summary>
    /// Builds a four-point Hermite curve from the current position to the target, tangents set to
    /// DirX/DirY at both ends. The first inner point lies a third of the way along and is pushed
    /// sideways by a times the start-to-there vector turned 90 degrees; the second lies halfway
    /// from it to the target with a smaller random push. The SmoothStep factor over TimeToLive
    /// between 0.7 and 2.0 scales both pushes, so short flights bend less.
    /// </summary>
    public void InitPath(FxObjectDescr desc, float targetX, float targetY)
    {
      mPath = FxManager.FreeHermite2ds.Alloc();
      mPath.Reset();
      float smoothStep = MathUtils.SmoothStep(0.7f, 2.0f, TimeToLive);
      
      mPath.AddPoint(PosX, PosY);
      mPath.SetStartTangent(DirX, DirY);

      float midX = PosX*0.67f + targetX*0.33f;
      float midY = PosY*0.67f + targetY*0.33f;
      
      float a = (UnityEngine.Random.value * desc.Curvature - desc.CurvatureHalf) * smoothStep;
      float p1X = midX - a * (midY - PosY);
      float p1Y = midY + a * (midX - PosX);
      mPath.AddPoint(p1X, p1Y);
      
      midX = (p1X + targetX) * 0.5f;
      midY = (p1Y + targetY) * 0.5f;
      a = (UnityEngine.Random.value * desc.CurvatureHalf - desc.CurvatureQuarter) * smoothStep;
      float p2X = midX - a * (midY - p1Y);
      float p2Y = midY + a * (midX - p1X);
      mPath.AddPoint(p2X, p2Y);
      
      mPath.AddPoint(targetX, targetY);
      mPath.SetEndTangent(DirX, DirY);
    }


    /// <summary>
    /// Turns a target into a per-second velocity over the remaining TimeToLive; with TimeToLive at
    /// or below 0.001 the raw offset is kept to avoid dividing by almost zero.
    /// </summary>
    public void SetTarget(float targetX, float targetY)
    {
      DirX = targetX - PosX;
      DirY = targetY - PosY;
      if (TimeToLive > 0.001f)
      {
        DirX = DirX / TimeToLive;
        DirY = DirY / TimeToLive;
      }
    }


    /// <summary>
    /// Applies a newer server state to a projectile already in flight. The target is projected with
    /// its height like in InitFromProjectileState, then compared with the current heading by a dot
    /// product.
    /// </summary>
    public void ProcessState(ProjectileState projState, uint endStateTime)
    {
      Vector2 targetPos = FxManager.mIso.serverToIsoCoords(projState.targetX, projState.targetY);
      targetPos.y -= projState.targetZ * FxManager.ViewAngleSin;
      
      TimeToLive = projState.timeToTarget;
      // check if this target position is in the front and fix it in desperation
      // A projectile can't go back in time...
      float dot = DirX * (targetPos.x - PosX) + DirY * (targetPos.y - PosY);
      // A positive dot means the target is still ahead: the projectile is retargeted, straight or
      // by a fresh curve. Otherwise the path is dropped and TimeToLive is cut to 0.001 so the next
      // Update expires it.
      if (dot > 0)
      {
        TotalLiveTime = TimeToLive;
        if (mPath == null)
        {
          SetTarget(targetPos.x, targetPos.y);
        }
        else
        {
          // For flights longer than a second the current direction is scaled by 10 before InitPath
          // uses it for both end tangents.
          if (TotalLiveTime > 1.0f)
          {
            DirX *= 10;
            DirY *= 10;
          }
          InitPath(mDescriptor, targetPos.x, targetPos.y);
        }
      }
      else
      {
        mPath = null;
        TimeToLive = 0.001f;
      }
      // In the expiry branch TotalLiveTime keeps its earlier value, which is at least 0.001 when
      // it was set from a real flight time.
      DebugUtils.Assert(TimeToLive <= TotalLiveTime);
      
      
      if (projState.shipVsShipSpecified && projState.shipVsShip)
      {
        Flags |= FxObject.Flag.UseViewport1;
      }
      if (projState.targetShieldedSpecified && projState.targetShielded)
      {
        Flags |= FxObject.Flag.TargetShielded;
      }
      // A hit selects the Hit effect and a miss selects distance expiry, each only when the
      // descriptor has the matching effect; otherwise the earlier death type stays.
      if (projState.stateSpecified && projState.state!=ProjectileState.ExplosionState.None)
      {
        if (projState.state == ProjectileState.ExplosionState.Hit && mDescriptor.Hit != null)
        {
          Flags &= ~FxObject.Flag.DeathTypeCustom;
          Flags |= FxObject.Flag.DeathTypeHit;      
        }
        if (projState.state == ProjectileState.ExplosionState.Miss && mDescriptor.Miss != null)
        {
          Flags &= ~FxObject.Flag.DeathTypeCustom;
          Flags |= FxObject.Flag.DeathTypeDistance;      
        }
      }
    }
    
    /// <summary>
    /// Fires every descriptor event whose Time lies in [SequencerTime, SequencerTime + dt), then
    /// emits world-event particles and advances SequencerTime by dt. oldPosX/oldPosY are the
    /// position before this step and set the spacing of world particles.
    /// </summary>
    public void UpdateEvents(float dt, FxManager fxManager, float oldPosX, float oldPosY)
    {
      float newSequencerTime = SequencerTime + dt;
      // True when the TargetShielded flag is clear, and such objects skip sprite events flagged
      // ShieldEffect.
      bool shielded = (Flags & FxObject.Flag.TargetShielded) == 0;
      bool timeWarp = false;
                        
      int eventDescrCount = mDescriptor.Events.Count;
      for (int a = mNextEventToProcessIndex; a < eventDescrCount; a++)
      {
        FxObjectEventDescr eventDescr = mDescriptor.Events[a];
        
        if (eventDescr.Time >= SequencerTime && eventDescr.Time < newSequencerTime)
        {
          // The index moves past the event before any filter runs, so an event skipped for quality
          // or a missing viewport is not retried later.
          mNextEventToProcessIndex = a+1;
          if (!fxManager.EventLevelVisible[(int) eventDescr.Quality])
          {
            continue;
          }
          
          if (eventDescr.Type == FxObjectEventDescr.EventType.Sprite)
          {
            FxObjectEventDescrSprite spriteDescr = eventDescr as FxObjectEventDescrSprite;
            if (Singleton<Gfx>.Inst.GetViewport(spriteDescr.ViewportName) == null)
            {
              continue;
            }
            if (shielded && (spriteDescr.Flags & FxObjectEventDescrSprite.Flag.ShieldEffect) != 0)
            {
              continue;
            }
            FxSprite sprite = FxManager.FreeSprites.Alloc();
            sprite.Init(this, eventDescr);
            Sprites.Add(sprite);
          }
          else if (eventDescr.Type == FxObjectEventDescr.EventType.FxObject)
          {
            FxObjectEventDescrFxObject fxObjEventDescr = eventDescr as FxObjectEventDescrFxObject;
            // Spawns Count child effects at this position. Children without TargetFollow are
            // skipped when the FxObjects quality is Medium or lower.
            for (int i = 0; i < fxObjEventDescr.Count; i++)
            {
              // Check whether we should create this effect or not. (Based on graphics settings and such.)
              bool isTargetingFollowing = (fxObjEventDescr.Flags & FxObjectEventDescrFxObject.Flag.TargetFollow) != 0;
              if (!isTargetingFollowing &&
                  Singleton<Gfx>.Inst.QualitySettings.FxObjects <= GfxQualitySettings.Level.Medium) {
                continue;
              }

              uint internalId = fxManager.CreateFxObjectInternal(fxObjEventDescr.FxObjectName, PosX, PosY, Flag.None);
              FxObject newFxObj = fxManager.GetFxObjectInternalId(internalId);
              
              // One random pair (a2, b2), each in [-0.5, 0.5), offsets both source and target, so
              // the child flies radially outward over LifeTime. Example: SourceRadius 10,
              // TargetRadius 40, a2 0.25, b2 -0.1 and LifeTime 2 start it at offset (2.5, -1) plus
              // OffsetX/OffsetY and give it velocity (5, -2).
              if ((fxObjEventDescr.Flags & FxObjectEventDescrFxObject.Flag.TargetRandom) != 0)
              {
                // spawn from this location towards a target on the server trajectory
                newFxObj.TimeToLive = fxObjEventDescr.LifeTime;
                newFxObj.TotalLiveTime = fxObjEventDescr.LifeTime;
                // source position
                float a2 = UnityEngine.Random.value - 0.5f;
                float b2 = UnityEngine.Random.value - 0.5f;

                newFxObj.PosX = PosX + fxObjEventDescr.SourceRadius*a2 + fxObjEventDescr.OffsetX;
                newFxObj.PosY = PosY + fxObjEventDescr.SourceRadius*b2 + fxObjEventDescr.OffsetY;
                newFxObj.SetTarget(newFxObj.PosX + fxObjEventDescr.TargetRadius*a2, 
                                   newFxObj.PosY + fxObjEventDescr.TargetRadius*b2);
                
                newFxObj.Flags |= Flags & FxObject.Flag.TargetShielded; // if the parent was shielded, this object is shielded...
              }
              else if ((fxObjEventDescr.Flags & FxObjectEventDescrFxObject.Flag.TargetParent) != 0)
              {
                // The child lives about as long as this object, varied by up to half LifeTimeRange
                // either way, and heads for this object's end point: the path end, or the straight
                // extrapolation Pos + Dir * TimeToLive.
                newFxObj.TimeToLive = TimeToLive +
                  (UnityEngine.Random.value - 0.5f) * fxObjEventDescr.LifeTimeRange;
                newFxObj.TotalLiveTime = TimeToLive;
                float targetX = 0, targetY = 0;
                if (mPath != null)
                {
                  targetX = mPath.GetEndX();
                  targetY = mPath.GetEndY();
                }
                else
                {
                  targetX = PosX + DirX * TimeToLive;
                  targetY = PosY + DirY * TimeToLive;
                }
                if (fxObjEventDescr.TargetRadius > 0.01f)
                {
                  targetX += (UnityEngine.Random.value - 0.5f) * fxObjEventDescr.TargetRadius;
                  targetY += (UnityEngine.Random.value - 0.5f) * fxObjEventDescr.TargetRadius;
                }
                
                newFxObj.SetTarget(targetX, targetY);
                if (newFxObj.mDescriptor.Curvature > 0.01f)
                {
                  newFxObj.InitPath(newFxObj.mDescriptor, targetX, targetY);
                }
                newFxObj.Flags |= FxObject.Flag.DeathTypeDistance;
                newFxObj.ParentInternalId = InternalId;
                newFxObj.Flags |= Flags & FxObject.Flag.TargetShielded;
              }
              else
              {
                // The default child fires its events in the first 0.01 s at once, then follows
                // this object's position through TrackParentPosition until LifeTime ends.
                newFxObj.UpdateEvents(0.01f, fxManager, 0, 0);
                newFxObj.ParentInternalId = InternalId;
                newFxObj.TimeToLive = fxObjEventDescr.LifeTime;
                newFxObj.TotalLiveTime = fxObjEventDescr.LifeTime;
                newFxObj.Flags |= FxObject.Flag.TrackParentPosition;
              }
            }
          }
          else if (eventDescr.Type == FxObjectEventDescr.EventType.CameraShake)
          {
            if (fxManager.CameraShakeCallbackFunction != null) {
              fxManager.CameraShakeCallbackFunction.Process(eventDescr as FxObjectEventDescrCameraShake);
            }
          }
          else if (eventDescr.Type == FxObjectEventDescr.EventType.TimeAdjust)
          {
            // Jumps the sequencer to a random time between NewTimeStart and NewTimeEnd and
            // restarts the event scan from index 0; timeWarp then skips world events for this
            // step, and the SequencerTime += dt at the end still applies.
            FxObjectEventDescrTimeAdjust ta = eventDescr as FxObjectEventDescrTimeAdjust;
            SequencerTime = ta.NewTimeStart + UnityEngine.Random.value * (ta.NewTimeEnd - ta.NewTimeStart);
            timeWarp = true;
            mNextEventToProcessIndex = 0;
            break;
          }
          else if (eventDescr.Type == FxObjectEventDescr.EventType.Trail)
          {
            // Trail and Swarm events reuse the object already attached, if any, and only re-Init
            // it with the new event descriptor.
            if (Trail == null)
            {
              Trail = FxManager.FreeTrails.Alloc();
            }
            Trail.Init(eventDescr, this);
          }
          else if (eventDescr.Type == FxObjectEventDescr.EventType.Swarm)
          {
            if (Swarm == null)
            {
              Swarm = FxManager.FreeSwarms.Alloc();
            }
            Swarm.Init(eventDescr, this);
          }
        }
        else
        {
          break;
        }
      }
        
      // update world events
      if (Singleton<Gfx>.Inst.QualitySettings.FxWorldEvents > GfxQualitySettings.Level.Low
        && mDescriptor.WorldEvents != null 
         && Intensity > 0.001f
         && !timeWarp
         )
      {
        eventDescrCount = mDescriptor.WorldEvents.Count;
        if (eventDescrCount > 0)
        {
          // Emission builds up fractionally: at EmissionRate 30 per second and dt 0.05 it adds
          // 1.5, emits one particle and carries 0.5 to the next step.
          EmissionRate += mDescriptor.EmissionRate * dt;
          if (EmissionRate >= 1)
          {            
            uint count = (uint) EmissionRate;
            EmissionRate -= count;
            float dirx = PosX - oldPosX; // no need to worry about Z because we're in Isometric space
            float diry = PosY - oldPosY;
            
            // Particles go into a separate object at the current position that does not follow
            // this one; its direction is the step's movement scaled by 0.001, so it keeps the
            // heading while barely moving.
            FxObject fxObj = fxManager.GetUnusedFxObject(null, 0);
            fxObj.PosX = PosX;
            fxObj.PosY = PosY;
            fxObj.DirX = dirx * 0.001f;
            fxObj.DirY = diry * 0.001f;
            fxObj.TimeToLive = 0;
            
            float magnitude = (float) System.Math.Sqrt(dirx*dirx + diry*diry);
            // Spreads the count particles back along the distance covered this step, spacing them
            // by magnitude / count through decreasing OffsetY. Example: a 12-unit move with 3
            // particles places them at offsets 0, -4 and -8.
            float offsetYPerParticle = magnitude / count;
            
            for (int a = 0; a < eventDescrCount; a++)
            {
              FxObjectEventDescr eventDescr = mDescriptor.WorldEvents[a];
              if (eventDescr.Type == FxObjectEventDescr.EventType.Sprite)
              {
                float offsetY = 0;
                float maxTime = 0;
                
                for (uint c = 0; c < count; c++)
                {
                  FxSprite sprite = FxManager.FreeSprites.Alloc();
                  sprite.Init(fxObj, eventDescr);
                  sprite.OffsetY = offsetY;
                  fxObj.Sprites.Add(sprite);
                  offsetY -= offsetYPerParticle;
                  maxTime = sprite.LifeTime;
                }
                
                // The particle object lives as long as the longest sprite LifeTime among the world
                // events; events that are not sprites add nothing.
                if (fxObj.TimeToLive < maxTime)
                  fxObj.TimeToLive = maxTime;
              }
            }
          }
        }
      }        
       
      SequencerTime += dt;
    } // end of FxObject::UpdateEvents()

    

    /// <summary>
    /// Pins the object to the screen centre and points it tiny-scaled toward its real position.
    /// Each sprite is placed along that line at its descriptor OffsetY times the distance, and its
    /// BirthTime is moved back by the larger screen-scaled offset, so sprites further out start
    /// later in their animation. Intensity follows the parent when one is found.
    /// </summary>
    public void UpdateLensFlare(FxManager fxManager, float screenCenterInWorldX, float screenCenterInWorldY, 
                                float invCameraViewX, float invCameraViewY, float nowTime,
                                float lensFlareSpriteScale)
    {
      float dx = PosX - screenCenterInWorldX;
      float dy = PosY - screenCenterInWorldY;
      float dl = (float) System.Math.Sqrt(dx*dx + dy*dy);
      PosX = screenCenterInWorldX;
      PosY = screenCenterInWorldY;
      DirX = dx*0.0001f;
      DirY = dy*0.0001f;
        
      if (ParentInternalId != 0)
      {
        FxObject fxObject = fxManager.GetFxObjectInternalId(ParentInternalId);
        if (fxObject != null)
        {
          Intensity = fxObject.Intensity;
        }
      }

      for (int a = Sprites.Count, i = 0; i < a; i++)
      {
        FxSprite sprite = Sprites[i];
        float offsetY = sprite.Descr.OffsetY;
        sprite.OffsetY = offsetY * dl;     
        sprite.Scale = lensFlareSpriteScale;
        float offx = (float) System.Math.Abs(offsetY*dx) * invCameraViewX;
        float offy = (float) System.Math.Abs(offsetY*dy) * invCameraViewY;
        float offset = offx < offy ? offy : offx;
        sprite.BirthTime = nowTime - offset;
      }
    }    


    /// <summary>
    /// Advances the object by dt. It clamps the time step, handles a missing parent, moves by
    /// parent, path or velocity, runs lens-flare or event logic, updates sound, trail and swarm,
    /// and on expiry marks it Dead and may spawn the death effect.
    /// </summary>
    public void Update(float dt, FxManager fxManager)
    {
      // The movement step is capped at the remaining TimeToLive so the object does not overshoot
      // its target; with 0.01 s left and dt 0.016 it moves by 0.01 s of velocity.
      float updateTimeStep = TimeToLive < dt ? TimeToLive : dt;

      TimeToLive -= dt;
      if (TimeToLive < 0)
      {
        TimeToLive = 0;
      }
      
      float oldPosX = PosX;
      float oldPosY = PosY;

      bool showWhenParentDead = (Flags & FxObject.Flag.ShowWhenParentDead) != 0;
      FxObject parentObject = null;
      // If the parent is gone, an effect flagged ShowWhenParentDead becomes visible and
      // independent; any other effect is set to expire this same step.
      if (ParentInternalId != 0)
      {
        parentObject = fxManager.GetFxObjectInternalId(ParentInternalId);
        if (parentObject == null)
        {
          if (showWhenParentDead == true)
          {
            this.Intensity = 1;
            ParentInternalId = 0;
          }
          else
          {
            TimeToLive = 0.0001f;
          }
        }
      }

      // skip this section if its parent is missing and TTL expires quickly anyway
      if (parentObject != null && (Flags & Flag.TrackParentPosition)!= 0)
      {
        PosX = parentObject.PosX;
        PosY = parentObject.PosY;
      }
      else if (mPath != null)
      {
        // Path progress is the share of flight time already spent: TotalLiveTime 2 and TimeToLive
        // 0.5 evaluate the curve at 0.75. Dir then holds this step's displacement rather than a
        // per-second velocity.
        Vector2 pos = mPath.Evaluate(1.0f - TimeToLive / TotalLiveTime);
        PosX = pos.x;
        PosY = pos.y;
        DirX = PosX - oldPosX;
        DirY = PosY - oldPosY;
      }
      else
      {
        PosX += DirX * updateTimeStep;
        PosY += DirY * updateTimeStep;
      }


      if ((Flags & FxObject.Flag.LensFlare) != 0)
      {
        UpdateLensFlare(fxManager, fxManager.ScreenCenterInWorld.x, fxManager.ScreenCenterInWorld.y, fxManager.InvCameraView.x, fxManager.InvCameraView.y, FxManager.Time, fxManager.LensFlareSpriteScale);
      }
      else if (mDescriptor != null)
      {
        UpdateEvents(updateTimeStep, fxManager, oldPosX, oldPosY);
      }
      
      if (mDescriptor != null && mDescriptor.SoundInitParams_Flying != null)
      {
        OnFlyingSoundPosChanged(null);
      }
      
      if (Trail != null)
      {
        Trail.Update(dt);
      }
      if (Swarm != null)
      {
        Swarm.Update(dt);
      }
      
      
      // Expiry marks the object Dead; only effects with a custom death type spawn a follow-up at
      // the final position, keeping TargetShielded and using viewport 1 when the target was a
      // ship.
      if (TimeToLive <= 0.001f)
      {
        Flags |= FxObject.Flag.Dead;
        
        if ((Flags & FxObject.Flag.DeathTypeCustom) != 0)
        {
          FxObject.Flag fxobjFlags = Flags & FxObject.Flag.TargetShielded;
          if ((Flags & FxObject.Flag.TargetShip) != 0)
          {
            fxobjFlags |= FxObject.Flag.UseViewport1;
          }

          uint childInternalId = 0;
          // A hit plays the hit and ricochet sounds, stops the flying sound and spawns the Hit
          // effect; any other death type spawns the Miss effect.
          if ((Flags & FxObject.Flag.DeathTypeHit) != 0)
          {
            // PLAY SOUND
            if (mDescriptor.SoundInitParams_Hit != null)
            {
              mDescriptor.SoundInitParams_Hit.SetPos(new Vector3(PosX, PosY, 0));
              Singleton<AudioEngine>.Inst.Play(mDescriptor.SoundInitParams_Hit);
            }
            if (mDescriptor.SoundInitParams_Ricochet != null)
            {
              mDescriptor.SoundInitParams_Ricochet.SetPos(new Vector3(PosX, PosY, 0));
              Singleton<AudioEngine>.Inst.Play(mDescriptor.SoundInitParams_Ricochet);
            }

            if (mDescriptor.SoundInitParams_Flying != null)
            {
              StopFlyingSound();
            }
            
            // SPAWN NEW EFFECT
            childInternalId = fxManager.CreateFxObjectInternal(mDescriptor.Hit, PosX, PosY, fxobjFlags);
          }
          else
          {
            childInternalId = fxManager.CreateFxObjectInternal(mDescriptor.Miss, PosX, PosY, fxobjFlags);
          }
          if (ModAoESize > 0)
          {
            FxObject childObject = fxManager.GetFxObjectInternalId(childInternalId);
            if (childObject != null)
            {
              childObject.Intensity = ModAoESize * 0.05f;
            }
          }
        }        
      }
    } // end of Update
  }


  /// <summary>
  /// One sprite instance created by a sprite event, holding its randomized parameters and a link
  /// back to its owning FxObject.
  /// </summary>
  public class FxSprite:TaldevexObject
  {
    [System.Flags]
    public enum Flag
    {
      None = 0x00,
      Dead = 0x01
    }

    public FxObjectEventDescrSprite Descr;
    new public FxSprite.Flag Flags;
    public float      BirthTime;
    public float      LifeTime;
    public float      LifeTimeMultiplier;
    public float      OffsetX;
    public float      OffsetY;
    public float      Scale;
    public float      Rotation;
    public FxObject   FxObject { get; private set; }

    //-----------------------------
    
    public void Init(FxObject fxObject, FxObjectEventDescr descr)
    {
      Descr = descr as FxObjectEventDescrSprite;
      Flags = FxSprite.Flag.None;
      this.FxObject = fxObject;
           
      BirthTime = FxManager.Time;
      
      if (Descr.SpriteAtlasInstance == null)
      {
        Descr.InitSpriteAtlasInstance();
      }

      // for weapons like laser beams, the renderer needs to be associated with Gfx engine's cameras
      if ((fxObject.Flags & FxObject.Flag.UseViewport1) != 0)
      {
        Descr.SpriteAtlasInstance1.AddSprite(this);
      }
      else
      {
        Descr.SpriteAtlasInstance.AddSprite(this);
      }
      
      LifeTime = Descr.LifeTime;
      FxObjectEventDescrSprite.Flag flags = Descr.Flags;      
      // Random offsets are picked in [-OffsetRangeHalf, OffsetRange - OffsetRangeHalf] on each
      // axis; without the flag the sprite sits at the object's position.
      if ((flags & FxObjectEventDescrSprite.Flag.RandomOffset) != 0)
      {
        OffsetX = UnityEngine.Random.value * Descr.OffsetRangeX 
          - Descr.OffsetRangeHalfX;
        OffsetY = UnityEngine.Random.value * Descr.OffsetRangeY
          - Descr.OffsetRangeHalfY;
      }
      else
      {
        OffsetX = 0;
        OffsetY = 0;
      }
      if ((flags & FxObjectEventDescrSprite.Flag.RandomScale) != 0)
      {
        Scale = UnityEngine.Random.value * Descr.ScaleRange
          + Descr.ScaleRangeStart;
      }
      else
      {
        Scale = 1;
      }
      if ((flags & FxObjectEventDescrSprite.Flag.RandomRotation) != 0)
      {
        Rotation = UnityEngine.Random.value * Descr.RotationRange -
          Descr.RotationRangeHalf;
      }
      else
      {
        Rotation = 0;
      }
      if ((flags & FxObjectEventDescrSprite.Flag.RandomLifeTime) != 0)
      {
        // Scales the lifetime down by a random extra: LifeTime 1, LifeTimeRange 1 and a random 0.5
        // give 1 / 1.5 = 0.667, and the result never exceeds 1.
        LifeTimeMultiplier = Descr.LifeTime / (Descr.LifeTime + UnityEngine.Random.value * Descr.LifeTimeRange);
      }
      else
      {
        LifeTimeMultiplier = 1;
      }
    }


    /// <summary>
    /// Only sets the Dead flag, which CleanDeadSprites looks for when it separates live sprites
    /// from ones to hand to the manager.
    /// </summary>
    public void Dispose()
    {
      Flags |= FxSprite.Flag.Dead;
    }
  }
}
