/*
 * Moves a small group of member effect objects around a parent effect object. Init(descr, fxo)
 * stores the swarm descriptor and parent, then the other Init creates the members at the parent's
 * position, each with its own internally created effect object. Update must run after Init(descr,
 * fxo), since it reads the parent. Each call gives every member a target, moves it toward that
 * target, and writes its position and direction back to the member's effect object. Reset clears
 * the descriptor and parent and restores the default modes so the object can be pooled.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.Descriptor;

namespace Lib.Engine.Graphics.Fx
{
  public class FxSwarm

  {
    public class Member
    {
      public Vector3 Position;
      public Vector3 Velocity;
      public Vector3 Target;
      public uint FxId;
    }

    public enum SimulationType
    {
      Follow,
      Simulate,
    }

    public enum TargetType
    {
      Parent,
      OrbitParent2D,
    }

    public SimulationType CurrentSimulationType;
    public TargetType CurrentTargetType;

    Member[] mMembers;
    FxObjectEventDescrSwarm Descr;
    FxObject mFxObject;

    float lifetime;
    float angleoffset;
    float Speed = 300;
    float ReactionSpeed = 55;

    public FxSwarm()
    {
    }

    /// <summary>
    /// Initializes the list of swarm particles.
    /// </summary>
    public void Init(int count, Vector3 startPosition)
    {
      FxManager fm = Singleton<Gfx>.Inst.FxManager;

      count = 3;

      mMembers = new Member[count];
      for (int i = 0; i < count; i++)
      {
        mMembers[i] = new Member()
        {
          Position = startPosition,
        };

        mMembers[i].FxId = fm.CreateFxObjectInternal("fxsystem/exhaust/rebel_small_on", 0, 0, FxObject.Flag.None);
      }
    }

    /// <summary>
    /// Init with descriptors
    /// </summary>
    /// <param name="descr"></param>
    /// <param name="fxo"></param>
    public void Init(FxObjectEventDescr descr, FxObject fxo)
    {
      Descr = descr as FxObjectEventDescrSwarm;
      mFxObject = fxo;
      // descr must be an FxObjectEventDescrSwarm, otherwise Descr is null and reading Descr.Count
      // throws.
      Init(Descr.Count, new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ));
    }

    /// <summary>
    /// Clears the descriptor and state but persists the object for reuse later.
    /// </summary>
    public void Reset()
    {
      Descr = null;
      mFxObject = null;
      // Orbit targeting with lerp following is the starting state, and a zero lifetime restarts
      // the three-second orbit phase.
      CurrentTargetType = TargetType.OrbitParent2D;
      CurrentSimulationType = SimulationType.Follow;

      lifetime = 0f;
    }

    /// <summary>
    /// Update all the particles in the list.
    /// </summary>
    public void Update(float dt)
    {
      Vector3 localDir = new Vector3(mFxObject.DirX, mFxObject.DirY, 0);
      Vector3 localPos = new Vector3(mFxObject.PosX, mFxObject.PosY, mFxObject.PosZ);
      // Spreads members evenly around the circle, so three members sit 120 degrees apart.
      float destangle = 360f / mMembers.Length;
      FxManager fm = Singleton<Gfx>.Inst.FxManager;

      for (int i = 0; i < mMembers.Length; ++i)
      {
        Member pt = mMembers[i];
        Vector3 tangent = localDir;

        switch (CurrentTargetType)
        {
          case TargetType.Parent:
            pt.Target = localPos;
            break;
          case TargetType.OrbitParent2D:
            // The target sits 30 units from the parent, on Vector3.forward rotated about the
            // parent's direction; member 1 at angleoffset 10 uses 10 + 120 = 130 degrees.
            pt.Target = localPos + Quaternion.AngleAxis((angleoffset + (i * destangle)), localDir) * Vector3.forward * 30;
            break;
        }

        Vector3 accel = pt.Target - pt.Position;
        switch (CurrentSimulationType)
        {
          case SimulationType.Follow:

            // Covers 10% of the remaining distance per call, regardless of dt, and takes the
            // parent's direction.
            pt.Position = Vector3.Lerp(pt.Position, pt.Target, 0.1f);
            pt.Velocity = tangent;
            break;
          case SimulationType.Simulate:
            // Adds a fixed pull toward the target, then rescales the velocity to Speed, so only
            // its heading changes.
            accel = accel.normalized * ReactionSpeed;
            pt.Velocity += accel;
            pt.Velocity = pt.Velocity.normalized * Speed;
            pt.Position += pt.Velocity * dt;
            break;
        }

        // Set the fx object data.
        FxObject lFxObj = fm.GetFxObjectInternalId(pt.FxId);
        // A missing effect object is skipped, but the member's state still advances.
        if (lFxObj != null)
        {
          lFxObj.PosX = pt.Position.x;
          lFxObj.PosY = pt.Position.y;
          lFxObj.PosZ = pt.Position.z;
          lFxObj.DirX = pt.Velocity.x;
          lFxObj.DirY = pt.Velocity.y;
        }
      }
      // The orbit turns 2 degrees per call; after 3 seconds the targets switch to the parent
      // itself until Reset.
      angleoffset += 2;
      lifetime += dt;
      if (lifetime > 3f)
      {
        CurrentTargetType = TargetType.Parent;
      }
    }
  }


} // eof Lib.Engine.Graphics.Fx.FxSwarm
