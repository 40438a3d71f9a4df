/*
 * Shows a reference-counted marker over each targeted entity, taking the markers from a pool of
 * inactive widgets built from a prefab. Each AddTargeter call adds one marker to the pool. The
 * prefab is loaded once into a static field; markers that have to wait for it are made in the load
 * callback, which then gives them to targets that were added without one. AddTarget and
 * RemoveTarget raise and lower a per-id count, taking a marker whenever the target has none and
 * returning it when the count reaches zero. Update keeps every marker on its entity's centre and
 * scaled to its size each frame, and Dispose destroys all markers.
 */
using System.Collections.Generic;
using Game.Utils;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using UnityEngine;
using Vector2 = UnityEngine.Vector2;
using Entity = Lib.Engine.Entity.Entity;

public class CombatTargetingManager : TaldevexObject
{
    private static readonly Logger log = Log.GetLoggerForClass(typeof (CombatTargetingManager));

    /// <summary>
    /// Targets by id. Target is a struct, so every change made to a fetched copy has to be stored
    /// back into the dictionary.
    /// </summary>
    private Dictionary<int, Target> mTargets = new Dictionary<int, Target>();

    /// <summary>
    /// Number of AddTargeter calls. The pool list is created only while this is zero, so later
    /// targeters keep adding to the existing pool.
    /// </summary>
    private int mTargeters = 0;

    /// <summary>
    /// Inactive marker widgets not yet attached to a target; each AddTargeter call adds one.
    /// </summary>
    private List<AdjustWidgetSize> mFreeMarkers;

    /// <summary>
    /// Static, so once the prefab has loaded, every manager instantiates markers from it directly.
    /// </summary>
    private static GameObject mTargetingRectPrefab;

    /// <summary>
    /// Destroys the markers still attached to targets first, then every free marker. mTargets is
    /// left null, so the manager is finished after this.
    /// </summary>
    public void Dispose()
    {
        foreach (KeyValuePair<int, Target> entry in mTargets)
        {
            Target t = entry.Value;
            if (t.display != null)
                NGUITools.Destroy(t.display.gameObject);
            t.entity = null;
                  
        }
        mTargets.Clear();
        mTargets = null;

        if (mFreeMarkers != null)
        {
            // Runs Count times and always takes the front element, so the whole list is emptied.
            for (int i = mFreeMarkers.Count - 1; i >= 0; i--)
            {
                NGUITools.Destroy(mFreeMarkers[0].gameObject);
                mFreeMarkers.RemoveAt(0);
            }
            mFreeMarkers = null;
        }
    }

    public void Update()
    {
        foreach (KeyValuePair<int, Target> entry in mTargets)
        {
            Target t = entry.Value;
            // Targets that got no marker (the pool was empty) or have no entity are skipped.
            if (t.display == null || t.entity == null)
                continue;
            NGUIHelper.AttachToWorldPosition(t.display.gameObject, t.entity.AbsArea.center);
            // The marker is a square whose side is the mean of the entity's width and height plus
            // 50; for example, a 100 by 60 area gives 80 + 50 = 130 on each side.
            t.display.SetSize( new Vector2((t.entity.AbsArea.width + t.entity.AbsArea.height) / 2+50 ,(t.entity.AbsArea.width + t.entity.AbsArea.height) / 2+50 ) );
        }
    }

    /// <summary>
    /// Counts repeated targeting of the same id; only the first call's entity is kept, and later
    /// calls just raise the count. If the pool is empty the target stays without a marker until
    /// ValidateAllTargetsHaveMarker hands one over. Needs mFreeMarkers, which exists only after the
    /// first AddTargeter.
    /// </summary>
    public void AddTarget(int id, Entity e)
    {
        Target t;

        if (mTargets.ContainsKey(id))
        {
            t = mTargets[id];
        }
        else
        {
            t = new Target();
            t.entity = e;
        }
        t.count++;
        if (t.display == null)
        {
            t.display = TakeFromPool();
        }

        mTargets[id] = t;
    }

    /// <summary>
    /// Undoes one AddTarget. At a count below 1 the marker goes back to the pool and the entry is
    /// dropped. Unknown ids are ignored.
    /// </summary>
    public void RemoveTarget(int id)
    {
        if (!mTargets.ContainsKey(id))
            return;
        Target t = mTargets[id];
        t.count--;
        mTargets[id] = t;
        if (t.count < 1)
        {
            if (t.display != null)
            ReturnToPool(t.display);
            mTargets.Remove(id);
            return;
        }
    }

    /// <summary>
    /// Each targeter contributes one marker to the pool. While the prefab is not cached, the marker
    /// is created in the load callback instead of here.
    /// </summary>
    public void AddTargeter(Entity obj)
    {
        if (mTargeters == 0)
        {
            mFreeMarkers = new List<AdjustWidgetSize>();
            
        }
        mTargeters++;
        if (mTargetingRectPrefab == null)
        {
            Singleton<DataManager>.Inst.Load(@"UIAssets/Prefabs/CombatHUD/SelectionRectangleEnemy.prefab", OnTargetingRectangleLoaded);
        }
        else
        {
            AddToFreeMarkers(CreateTargetingRectFromPrefab(mTargetingRectPrefab));
        }
    }

    private void OnTargetingRectangleLoaded(object obj)
    {
        DebugUtils.Assert(obj != null);
        // Caching in the static field lets later AddTargeter calls instantiate directly.
        mTargetingRectPrefab = obj as GameObject;
        AddToFreeMarkers(CreateTargetingRectFromPrefab(mTargetingRectPrefab));
    }

    /// <summary>
    /// Instantiates under the game UI root and returns null when the prefab carries no
    /// AdjustWidgetSize.
    /// </summary>
    private AdjustWidgetSize CreateTargetingRectFromPrefab(GameObject prefab)
    {
        GameObject go = NGUITools.AddChild(Game.Game.Inst.UIRoot, prefab);
        return go.GetComponent<AdjustWidgetSize>();
    }

    /// <summary>
    /// New markers enter the pool inactive and are then handed straight to any target still waiting
    /// for one.
    /// </summary>
    private void AddToFreeMarkers(AdjustWidgetSize aws)
    {
        if (aws != null)
        {
            ReturnToPool(aws);
            ValidateAllTargetsHaveMarker();
        }
        else
        {
            log.Warn("No AdjustWidgetSize found on TargetingRectangle.prefab");
        }
    }

    private bool ValidateAllTargetsHaveMarker()
    {
        // Iterates over a copy of the keys because the loop writes entries back into mTargets.
        // Returns false as soon as the pool runs dry while targets still lack a marker, and true
        // otherwise.
        foreach(int id in new List<int>(mTargets.Keys))
        {
            Target t = mTargets[id];
            if(t.display == null)
            {
                if (mFreeMarkers.Count > 0)
                {
                    t.display = TakeFromPool();
                    mTargets[id] = t;
                }
                else
                    return false;
            }
        }
        return true;
    }

    private AdjustWidgetSize TakeFromPool()
    {
        // An empty pool yields null, which callers store as a missing marker.
        if (mFreeMarkers.Count < 1)
            return null;
        // Takes from the front and activates the marker; ReturnToPool appends, so markers cycle
        // first in, first out.
        AdjustWidgetSize aws = mFreeMarkers[0];
        mFreeMarkers.RemoveAt(0);

        aws.gameObject.SetActive(true);
        return aws;
    }

    private void ReturnToPool(AdjustWidgetSize aws)
    {
        aws.gameObject.SetActive(false);
        mFreeMarkers.Add(aws);
    }

    /// <summary>
    /// count is the number of outstanding AddTarget calls for the id; display is the pooled marker,
    /// or null.
    /// </summary>
    public struct Target
    {
        public int count;
        public Entity entity;
        public AdjustWidgetSize mdisplay;
        public AdjustWidgetSize display
        {
            get
            {
                return mdisplay;
            }
            set
            {
                mdisplay = value;
              
            }
        }
    }
}
