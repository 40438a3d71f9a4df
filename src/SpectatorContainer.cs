/*
 * Keeps one avatar per spectator id as children of a UITable, instantiating the avatar prefab on
 * add and destroying it on remove, and lays out the table again after each change. Adding an id
 * already present, or removing one that is absent, only logs. Both methods are virtual, so a
 * subclass can track spectators differently.
 */
using System.Collections.Generic;
using Lib.Core.Logging;
using UnityEngine;

public class SpectatorContainer : MonoBehaviour
{
    [SerializeField]
    private UITable mTable = null;

    [SerializeField]
    private GameObject AvatarPrefab = null;

    private List<Spectator> mSpectators = new List<Spectator>();

    private static readonly Logger log = Log.GetLoggerForClass(typeof (SpectatorContainer));

    public virtual void AddSpectator(int id, string name)
    {
        if (GetSpectatorIndex(id) == -1)
        {
            GameObject go = NGUITools.AddChild(mTable.gameObject, AvatarPrefab);

            // Only instances carrying a Spectator component are initialised and tracked.
            Spectator spectorAvatar = go.GetComponent<Spectator>();
            if (spectorAvatar != null)
            {
                spectorAvatar.Init(id, name);
                mSpectators.Add(spectorAvatar);
                // Repositions the table rows immediately.
                mTable.UpdateNow();

                log.Info("added spectator: ", id);
            }
        }
        else
        {
            log.Info("spectator already in list: " + id);
        }
    }

    public virtual void RemoveSpectator(int id)
    {
        int index = GetSpectatorIndex(id);

        if (index != -1)
        {
            // DestroyImmediate removes the child before UpdateNow lays out the table, so the
            // removed avatar leaves no gap; Destroy would only take effect at the end of the
            // frame.
            NGUITools.DestroyImmediate(mSpectators[index].gameObject);

            mSpectators.RemoveAt(index);
            mTable.UpdateNow();

            log.Info("removed spectator: ", id);
        }
        else
        {
            log.Info("trying to remove spectator that doesn't exist: ", id);
        }
    }

    /// <summary>
    /// Linear search by Id that returns the first match, or -1.
    /// </summary>
    private int GetSpectatorIndex(int id)
    {
        for (int i = 0; i < mSpectators.Count; i++)
        {
            if (mSpectators[i].Id == id)
            {
                return i;
            }
        }

        return -1;
    }
}
