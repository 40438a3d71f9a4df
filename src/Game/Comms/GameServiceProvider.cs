/*
 * Wraps one GatewayConnection to provide game-level messaging. The constructor hooks five gateway
 * events, and the private handlers raise this class's own typed events in turn. Outbound calls
 * wrap a string or a protobuf payload in a GP or CONNECTION action and hand it to the gateway, but
 * only after CanSend confirms that the link is both connected and authenticated. Inbound GP
 * actions are decoded according to their action id and delivered through the matching event.
 * Dispose unhooks the gateway and drops it; afterwards only the members that check for a null
 * gateway can still be called.
 */
using System;
using Lib.Core.Process;

using com.belvora.net.proto;
using Lib.Core.Utils;
using Lib.Core.Logging;
using ProtoBuf;
using Lib.Engine.Comms;

using Lib.Engine.Analytics;

namespace Game.Comms
{
    /// <summary>
    /// Also implements ILogGenericEventComms, answering through CanLogGenericEvent, LogGenericEvent
    /// and OnEnableGenericEventLog.
    /// </summary>
    public class GameServiceProvider : Disposable, ILogGenericEventComms
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(GameServiceProvider));

        /// <summary>
        /// Created in the constructor and set to null by Dispose. The time offsets and both
        /// repeating-message clears check for that null. IsConnected, IsAuthenticated, Connect,
        /// Authenticate, Update and every send path read the field directly.
        /// </summary>
        private GatewayConnection mGateway;
        /// <summary>
        /// Set only when an authentication response reports success; a failed response leaves the
        /// previous value in place.
        /// </summary>
        private string mUserId;

        /// <summary>
        /// Dispose removes exactly these five handlers.
        /// </summary>
        public GameServiceProvider()
        {
            mGateway = new GatewayConnection();

            mGateway.OnConnected += OnConnectedEvent;
            mGateway.OnAuthenticated += OnAuthenticatedEvent;
            mGateway.OnPingResponse += OnPingResponseEvent;
            mGateway.OnActionEvent += OnActionEvent;
            mGateway.OnErrorResponse += OnGatewayError;
        }

        /// <summary>
        /// Raised only after a successful authentication, once OnAuthenticated subscribers have
        /// run.
        /// </summary>
        public event System.Action OnEnableGenericEventLog;

        public delegate void OnConnectionChangedDelegate(bool isConnected);
        public event OnConnectionChangedDelegate OnConnectionChanged;

        public delegate void OnPingResponseDelegate();
        public event OnPingResponseDelegate OnPingResponse;

        public delegate void OnAuthenticatedDelegate(AuthenticationResponse response);
        public event OnAuthenticatedDelegate OnAuthenticated;

        /// <summary>
        /// data is null when the response has no data field set, so handlers can tell an absent
        /// payload from an empty string.
        /// </summary>
        public delegate void OnFrameworkMessageDelegate(string correlationId, bool successful, string data);
        public event OnFrameworkMessageDelegate OnFrameworkMessage;

        public delegate void OnBaseMessageDelegate(string msg);
        public event OnBaseMessageDelegate OnBaseMessage;

        /// <summary>
        /// mapId is taken from the decoded sector response together with its text.
        /// </summary>
        public delegate void OnMetaMessageDelegate(string msg, int mapId);
        public event OnMetaMessageDelegate OnMetaMessage;

        public event System.Action<string> OnHydraMessage;

        /// <summary>
        /// Carries one broadcast text, chosen in OnActionEvent according to language.
        /// </summary>
        public event System.Action<string> OnBroadcastMessage;

        public string UserId
        {
            get
            {
                return mUserId;
            }
        }

        public bool IsConnected
        {
            get
            {
                return mGateway.IsConnected;
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                return mGateway.IsAuthenticated;
            }
        }


        public bool CanLogGenericEvent { get { return IsConnected && IsAuthenticated; } } // abstraction to life above the Game.Comms level.

        /// <summary>
        /// Returns 0 instead of throwing once Dispose has cleared the gateway; TimeOffsetSeconds
        /// behaves the same way.
        /// </summary>
        public long TimeOffsetMilli
        {
            get
            {
                if (mGateway != null)
                {
                    return mGateway.TimeOffsetMilli;
                }
                return 0;
            }
        }

        public long TimeOffsetSeconds
        {
            get
            {
                if (mGateway != null)
                {
                    return mGateway.TimeOffsetSeconds;
                }
                return 0;
            }
        }


        /// <summary>
        /// Unhooks the handlers before disposing the gateway, so later gateway events no longer
        /// reach this object. Setting the field to null is what the null checks elsewhere test for.
        /// </summary>
        public override void Dispose()
        {
            if (mGateway != null)
            {
                mGateway.OnConnected -= OnConnectedEvent;
                mGateway.OnAuthenticated -= OnAuthenticatedEvent;
                mGateway.OnPingResponse -= OnPingResponseEvent;
                mGateway.OnActionEvent -= OnActionEvent;
                mGateway.OnErrorResponse -= OnGatewayError;

                mGateway.Dispose();

            }
            mGateway = null;

            base.Dispose();
        }

        /// <summary>
        /// Gate for every outbound message. It checks connection first, then authentication. On
        /// either failure it logs, reports a disconnection to Game.Inst with a reason and the code
        /// "dc", and returns false, so any send attempted while offline also triggers that report.
        /// </summary>
        private bool CanSend()
        {
            // Validate connection status
            if (!IsConnected)
            {
                log.Info("Not Connected");
                Game.Inst.OnCommsDisconnection("GameServiceProvider: Not Connected", "dc");
                return false;
            }

            if (!IsAuthenticated)
            {
                log.Info("Not Authenticated");
                Game.Inst.OnCommsDisconnection("GameServiceProvider: Not Authenticated", "dc");
                return false;
            }

            return true;
        }

        public void Connect(string hostname, string ip, int[] ports)
        {
            mGateway.Connect(hostname, ip, ports);
        }

        public void Authenticate(SocialNetwork platform, SocialNetwork socialNetwork, string authType, string authData, string clientIP, string trackingIds = "")
        {
            log.Info("Sending authentication action");
            mGateway.Authenticate(platform, socialNetwork, authType, authData, clientIP, trackingIds);
        }

        /// <summary>
        /// Both clear methods do nothing once Dispose has nulled the gateway.
        /// </summary>
        public void ClearAllRepeatingMessages()
        {
            if (mGateway == null)
            {
                return;
            }

            mGateway.ClearAllRepeatingMessages();
        }

        public void ClearRepeatingMessage(RepeatingSendHandle handle)
        {
            if (mGateway == null)
            {
                return;
            }

            mGateway.ClearRepeatingMessage(handle);
        }

        /// <summary>
        /// Wraps the string in a GPBaseMessage sent as GP_BASE_REQUEST. When CanSend fails, the
        /// text is dropped with nothing returned to signal it.
        /// </summary>
        public void SendBaseMessage(string str)
        {
            if (CanSend())
            {
                GPBaseMessage msg = new GPBaseMessage();
                msg.msg = str;
                mGateway.SendMessageWithPayload(ActionHandler.GP, (int)GPActions.GP_BASE_REQUEST, msg);
            }
        }


        /// <summary>
        /// Returns the gateway's handle for the repeating send, or RepeatingSendHandle.Empty when
        /// CanSend fails; ClearRepeatingMessage takes that handle.
        /// </summary>
        public RepeatingSendHandle SendBaseMessageRepeating(string str, float interval)
        {
            if (CanSend())
            {
                GPBaseMessage msg = new GPBaseMessage();
                msg.msg = str;
                return mGateway.SendMessageWithPayloadRepeating(interval, ActionHandler.GP, (int)GPActions.GP_BASE_REQUEST, msg);
            }

            return RepeatingSendHandle.Empty;
        }

        /// <summary>
        /// Sends the text together with its mapId as GP_SECTOR_REQUEST.
        /// </summary>
        public void SendSectorMessage(int mapId, string str)
        {

            if (CanSend())
            {
                GPSectorMessage msg = new GPSectorMessage();
                msg.mapId = mapId;
                msg.msg = str;
                mGateway.SendMessageWithPayload(ActionHandler.GP, (int)GPActions.GP_SECTOR_REQUEST, msg);
            }
        }

        /// <summary>
        /// taskType travels beside the text; HydraGatewayConnection passes its alliance-manager
        /// task type here.
        /// </summary>
        public void SendHydraMessage(string taskType, string str)
        {
            if (CanSend())
            {
                GPHydraMessage msg = new GPHydraMessage();
                msg.msg = str;
                msg.taskType = taskType;
                mGateway.SendMessageWithPayload(ActionHandler.GP, (int)GPActions.GP_HYDRA_REQUEST, msg);
            }
        }

        /// <summary>
        /// A null paramData sends an empty params list, and a null data leaves the data field
        /// unset. The correlationId is copied as given; the response event also carries a
        /// correlationId.
        /// </summary>
        public void SendFrameworkMessage(string correlationId, string endPoint, string[] paramData, string data)
        {
            if (CanSend())
            {
                GPFrameworkApiMessage msg = new GPFrameworkApiMessage();
                msg.correlationId = correlationId;
                msg.endpointId = endPoint;

                // Clearing a fresh message makes the list hold exactly the entries of paramData.
                msg.@params.Clear();
                if (paramData != null)
                {
                    foreach (string param in paramData)
                    {
                        msg.@params.Add(param);
                    }
                }
                if (data != null)
                {
                    msg.data = data;
                }

                mGateway.SendMessageWithPayload(ActionHandler.GP, (int)GPActions.GP_FRAMEWORK_REQUEST, msg);
            }

        }

        /// <summary>
        /// One message object is built once and repeated at every interval. It uses the fixed
        /// correlation id "-1" and carries no params or data.
        /// </summary>
        public RepeatingSendHandle SendFrameworkMessageRepeating(float interval, string endPoint)
        {
            if (CanSend())
            {
                GPFrameworkApiMessage msg = new GPFrameworkApiMessage();
                msg.correlationId = "-1";
                msg.endpointId = endPoint;

                msg.@params.Clear();

                return mGateway.SendMessageWithPayloadRepeating(interval, ActionHandler.GP, (int)GPActions.GP_FRAMEWORK_REQUEST, msg);
            }

            return RepeatingSendHandle.Empty;
        }

        /// <summary>
        /// Returns whether the ping was sent, so callers can tell a blocked send from one that went
        /// out.
        /// </summary>
        public bool SendPing()
        {
            if (CanSend())
            {
                mGateway.SendMessage(ActionHandler.CONNECTION, (int)ConnectionAction.PING);
                return true;
            }
            return false;
        }

        public RepeatingSendHandle SendPingRepeating(float interval)
        {
            if (CanSend())
            {
                return mGateway.SendMessageRepeating(interval, ActionHandler.CONNECTION, (int)ConnectionAction.PING);
            }

            return RepeatingSendHandle.Empty;
        }

        /// <summary>
        /// Sends only while connected and authenticated, the same condition CanLogGenericEvent
        /// reports.
        /// </summary>
        public void LogGenericEvent(string tag, string jsonBlob)
        {
            if (CanSend())
            {
                var message = new GPLogGenericEventMessage();
                message.tag = tag;
                message.data = jsonBlob;

                mGateway.SendMessageWithPayload(ActionHandler.GP, (int)GPActions.GP_LOG_GENERIC_EVENT_MESSAGE, message);
            }
        }

        /// <summary>
        /// Forwards each call to the gateway's own Update; requires that Dispose has not run.
        /// </summary>
        public void Update()
        {
            mGateway.Update();
        }

        /// <summary>
        /// Raises OnConnectionChanged with true.
        /// </summary>
        void OnConnectedEvent()
        {
            log.Info("OnConnectedEvent");
            if (OnConnectionChanged != null)
            {
                OnConnectionChanged(true);
            }
        }

        void OnPingResponseEvent()
        {
            if (OnPingResponse != null)
            {
                OnPingResponse();
            }
        }

        /// <summary>
        /// The order matters. UserId is stored before OnAuthenticated fires, so subscribers can
        /// read it, and the generic event log is enabled after them and only on success. On a
        /// failed response, subscribers still receive it, but UserId keeps its old value.
        /// </summary>
        void OnAuthenticatedEvent(AuthenticationResponse response)
        {
            if (response.authenticated)
            {
                mUserId = response.playerid;
            }

            if (OnAuthenticated != null)
            {
                OnAuthenticated(response);
            }

            if (response.authenticated && OnEnableGenericEventLog != null)
            {
                OnEnableGenericEventLog();
            }
        }

        /// <summary>
        /// Every gateway error is sent to the remote log with its enum name. Beyond that,
        /// MAP_CHANNEL_JOIN does nothing more, NOT_CONNECTED_TO_MAP adds a local error, and other
        /// codes get no further handling.
        /// </summary>
        void OnGatewayError(ErrorCodes error, string message)
        {
            log.Remote("CRITICAL.GameServicesProvider.onGatewayError",
                "Error code: ",
                System.Enum.GetName(typeof(ErrorCodes), error),
                ", Message: ",
                message
            );

            switch (error)
            {
                case ErrorCodes.MAP_CHANNEL_JOIN:
                    break;
                case ErrorCodes.NOT_CONNECTED_TO_MAP:
                    log.Error("Not connected to a map");
                    break;
            }
        }

        /// <summary>
        /// Only actions addressed to the GP handler are processed; others are ignored. Each case
        /// decodes the payload only when its event has a subscriber, so unsubscribed responses are
        /// never decoded.
        /// </summary>
        void OnActionEvent(com.belvora.net.proto.Action response)
        {
            if (response.handler == ActionHandler.GP)
            {
                GPActions action = (GPActions)response.actionId;


                switch (action)
                {
                    case GPActions.GP_BASE_RESPONSE:
                        if (OnBaseMessage != null)
                        {
                            var baseResp = ProtoBufferUtils.Decode<GPBaseResponse>(mGateway.ProtoBufModel, response.payload);
                            OnBaseMessage(baseResp.msg);
                        }
                        break;
                    case GPActions.GP_SECTOR_RESPONSE:
                        if (OnMetaMessage != null)
                        {
                            // The sector response is decoded as GPSectorMessage, the same type
                            // used for the request, giving both text and mapId.
                            var metaResp = ProtoBufferUtils.Decode<GPSectorMessage>(mGateway.ProtoBufModel, response.payload);
                            OnMetaMessage(metaResp.msg, metaResp.mapId);
                        }
                        break;
                    case GPActions.GP_MAP_LOGON_BROADCAST:
                        if (OnBroadcastMessage != null)
                        {
                            var brodMsg = ProtoBufferUtils.Decode<GPPlayerBroadcastMessage>(mGateway.ProtoBufModel, response.payload);
                            // Takes the first localisation entry whose lang equals
                            // Config.Inst.DEFAULT_LANGUAGE and returns at once, skipping the
                            // fallback. With no list or no match, the plain text field is sent
                            // instead. For example, with two entries where only the second
                            // matches, only the second entry's text is raised.
                            if (brodMsg.localisation != null)
                            {
                                for (int i = 0; i < brodMsg.localisation.Count; ++i)
                                {
                                    if (brodMsg.localisation[i].lang == Config.Inst.DEFAULT_LANGUAGE)
                                    {
                                        OnBroadcastMessage(brodMsg.localisation[i].text);
                                        return;
                                    }
                                }
                            }

                            OnBroadcastMessage(brodMsg.text);
                        }
                        break;
                    case GPActions.GP_HYDRA_RESPONSE:
                        if (OnHydraMessage != null)
                        {
                            var resp = ProtoBufferUtils.Decode<GPHydraResponse>(mGateway.ProtoBufModel, response.payload);
                            OnHydraMessage(resp.msg);
                        }
                        break;
                    case GPActions.GP_FRAMEWORK_RESPONSE:
                        if (OnFrameworkMessage != null)
                        {
                            var fwResp = ProtoBufferUtils.Decode<GPFrameworkApiResponse>(mGateway.ProtoBufModel, response.payload);
                            OnFrameworkMessage(fwResp.correlationId, fwResp.success, (fwResp.dataSpecified) ? fwResp.data : null);
                        }
                        break;
                    default:
                        // An unknown GP action id is logged and otherwise dropped.
                        log.Error("Unhandled GP Action: ", action);
                        break;
                }
            }
        }
    }
}
