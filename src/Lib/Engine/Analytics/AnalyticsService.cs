/*
 * Builds each analytics event as one JSON object from its own fields, a "tag" entry and the
 * default pairs. It then sends the event through the comms object if that object can log, or
 * queues it otherwise. The queue is flushed by Init and whenever the comms raises
 * OnEnableGenericEventLog; after a flush the list is set to null, and LogEvent recreates it when
 * needed. Disconnecting detaches the comms and empties any queue.
 */
using MiniJSON;
using System.Collections.Generic;

namespace Lib.Engine.Analytics
{
    /// <summary>
    /// One named field of an event; Data is serialised by MiniJSON together with the event's other
    /// fields.
    /// </summary>
    public struct AnalyticEventData
    {
        public string Name;
        public object Data;

        public AnalyticEventData(string name, object data)
        {
            Name = name;
            Data = data;
        }
    }

    public class AnalyticsService : Core.Utils.Singleton<AnalyticsService>
    {
        /// <summary>
        /// Holds an event whose JSON is already serialised, so later changes to the default data do
        /// not affect it.
        /// </summary>
        private struct PendingAnalyticEvent
        {
            public string Tag;
            public string Data;
        }

        private ILogGenericEventComms mComms;
        private List<KeyValuePair<string, string>> mDefaultData = new List<KeyValuePair<string, string>>();
        private Dictionary<string, object> mEventData = new Dictionary<string, object>();
        private List<PendingAnalyticEvent> mPendingEvents = new List<PendingAnalyticEvent>();

        static readonly Core.Logging.Logger log = Core.Logging.Log.GetLoggerForClass(typeof(AnalyticsService));

        /// <summary>
        /// Unsubscribes from the previous comms before replacing it, then subscribes and tries to
        /// flush the queue at once.
        /// </summary>
        public void Init(ILogGenericEventComms comms)
        {
            ClearCommsEvents();
            mComms = comms;
            RegisterForCommsEvents();
            SendPendingEvents();
        }

        public void OnGameDisconnected()
        {
            ClearCommsEvents();
            mComms = null;
            if (mPendingEvents != null)
            {
                mPendingEvents = new List<PendingAnalyticEvent>();
            }
        }

        /// <summary>
        /// Clearing first keeps SendPendingEvents subscribed at most once, however many times this
        /// runs.
        /// </summary>
        void RegisterForCommsEvents()
        {
            if (mComms == null)
            {
                return;
            }
            ClearCommsEvents();

            mComms.OnEnableGenericEventLog += SendPendingEvents;
        }

        void ClearCommsEvents()
        {
            if (mComms == null)
            {
                return;
            }
            mComms.OnEnableGenericEventLog -= SendPendingEvents;
        }

        private void SendPendingEvents()
        {
            if (mPendingEvents == null || mComms == null || !mComms.CanLogGenericEvent)
            {
                return;
            }
            foreach (var ev in mPendingEvents)
            {
                mComms.LogGenericEvent(ev.Tag, ev.Data);
            }
            // null marks the queue as flushed; LogEvent creates a new list for later events.
            mPendingEvents = null;
        }

        /// <summary>
        /// Replaces the value of an existing key in place, keeping order, or appends a new pair;
        /// these pairs are added to every later event.
        /// </summary>
        public void AddDefaultData(string key, string value)
        {
            for (int i = 0, count = mDefaultData.Count; i < count; ++i)
            {
                if (mDefaultData[i].Key == key)
                {
                    mDefaultData[i] = new KeyValuePair<string, string>(key, value);
                    return;
                }
            }
            mDefaultData.Add(new KeyValuePair<string, string>(key, value));
        }

        public void LogEvent(string tag, AnalyticEventData[] eventData, bool sendToOldSystem = true, bool sendToNewSystem = true)
        {
            // Keys must be unique across eventData, "tag" and the default keys, because
            // Dictionary.Add throws on a duplicate.
            mEventData.Clear();
            foreach (var data in eventData)
            {
                mEventData.Add(data.Name, data.Data);
            }

            mEventData.Add("tag", tag);

            // Add default data
            for (int i = 0, count = mDefaultData.Count; i < count; ++i)
            {
                var pair = mDefaultData[i];
                mEventData.Add(pair.Key, pair.Value);
            }

            var serialisedData = Json.Serialize(mEventData);
            // The dictionary is reused for every event, so it is cleared as soon as the event is
            // serialised.
            mEventData.Clear();

            log.Info("Sending analytics event [New:", sendToNewSystem, "][Old:", sendToOldSystem, "]: ", serialisedData);

            if (sendToNewSystem)
            {
                if (mComms != null && mComms.CanLogGenericEvent)
                {
                    mComms.LogGenericEvent(tag, serialisedData);
                }
                else
                {
                    if (mPendingEvents == null)
                    {
                        mPendingEvents = new List<PendingAnalyticEvent>();
                    }
                    mPendingEvents.Add(new PendingAnalyticEvent {Tag = tag, Data = serialisedData});
                }
            }
        }
    }
}
