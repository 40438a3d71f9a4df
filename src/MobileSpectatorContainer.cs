/*
 * Tracks spectators only as a list of ids and shows how many there are in a label, in place of the
 * base container's avatars. Adding a known id or removing an unknown one only logs a warning, and
 * every call refreshes the count.
 */
using System.Collections.Generic;
using Lib.Core.Logging;
using UnityEngine;

public class MobileSpectatorContainer : SpectatorContainer
{
    [SerializeField]
    private UILabel SpectatorCountLabel;

    private List<int> mSpectatorIds = new List<int>();
    private static readonly Logger log = Log.GetLoggerForClass(typeof (MobileSpectatorContainer));

    /// <summary>
    /// Shows 0 before any spectator arrives.
    /// </summary>
    protected virtual void Awake()
    {
        UpdateCount();
    }

    public override void AddSpectator(int id, string name)
    {
        if (mSpectatorIds.IndexOf(id) == -1)
        {
            mSpectatorIds.Add(id);
        }
        else
        {
            log.Warn("Spectator not added to container because id ", id, " already exists");
        }

        UpdateCount();
    }

    public override void RemoveSpectator(int id)
    {
        int index = mSpectatorIds.IndexOf(id);
        log.Info("RemoveSpectator. ID: ", id, " | Spectator Index: ", index, " | Spectators list length: ", mSpectatorIds.Count);

        if (index != -1)
        {
            mSpectatorIds.RemoveAt(index);
        }
        else
        {
            log.Warn("Spectator not removed from container because id ", id, " is not present");
        }

        UpdateCount();
    }

    private void UpdateCount()
    {
        SpectatorCountLabel.text = mSpectatorIds.Count.ToString();
    }
}
