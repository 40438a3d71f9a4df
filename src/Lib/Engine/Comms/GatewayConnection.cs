/*
 * Wraps one encrypted socket connection to a gateway. Outgoing actions are encoded as
 * length-delimited protobuf messages. Incoming bytes are decoded into a locked pending list, and
 * Update drains that list on the main thread and hands each action to event subscribers. Connect
 * walks the supplied port list through TryNextPort and ConnectToPort, and a failed connect or an
 * unanswered discovery ping moves on to the next port until the list runs out. A static port index
 * and success flag are shared by all instances, so a later connection can reuse the port that last
 * worked. Ping timers, a response-timeout warning and a 90-second receive watchdog decide when the
 * link is treated as dead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using ProtoBuf;
using ProtoBuf.Meta;
using com.belvora.net.proto;
using Ionic.Zlib;
using Action = com.belvora.net.proto.Action;

namespace Lib.Engine.Comms
{
	/// <summary>
	/// GatewayConnection simplifies the gateway interface by handling the proto-buffer encoding / decoding
	///	as well as attempting connection with various ports until a successful one is found.
	/// </summary>
	public class GatewayConnection : TaldevexObject
	{
		/// <summary>
		/// Selects what PingGateway arms. DISCOVERY sets the initial-ping wait, whose timeout moves
		/// on to the next port. INVESTIGATE sets the ordinary ping wait, whose timeout drops the
		/// connection. KEEPALIVE only restarts the timer and arms neither wait.
		/// </summary>
		public enum GatewayPingType
		{
			DISCOVERY, // Used when initially trying to connect to a gateway
			INVESTIGATE, // Used when trying to determine when another ping timeout has been hit
			KEEPALIVE // Used periodically to keep the connection alive
		}
		
		private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(GatewayConnection));
		/// <summary>
		/// Base connect timeout in milliseconds. ConnectToPort adds mSocketTimeoutIncrease, which
		/// grows by 2000 after each timed-out attempt and is capped at 12000, so the effective
		/// timeout runs 5000, 7000, 9000 and so on up to 17000 ms.
		/// </summary>
		public const int SOCKET_TIMEOUT_MS = 5000;
        public const int SOCKET_TIMEOUT_INCREASE_AMOUNT = 2000;
        public const int MAX_TIMEOUT_VALUE = 12000;
		/// <summary>
		/// Seconds, counted down by UpdatePingTimers using the frame delta time.
		/// </summary>
		private const float PING_TIMEOUT = 5;
		/// <summary>
		/// Seconds allowed after a send, while nothing is received, before CheckHeartBeat logs a
		/// warning and sends an INVESTIGATE ping.
		/// </summary>
		private const float RESPONSE_TIMEOUT_WARNING  = 5;

		// Constructor
        public GatewayConnection()
        {
            Init();
        }

        // Class Variables
        private long mTimeOffset = 0;
		private VCProto mProtoBuffSerialiser;
        private IConnection mConnection = null;
        private bool mConnectionFailed = false;
		private bool mIsConnected = false;
		private bool mIsAuthenticated = false;
		/// <summary>
		/// Guards mBuffer and mPendingActions, which OnDataReceived fills and GetAllPendingActions
		/// drains. It is null before Init and after Dispose.
		/// </summary>
		private object mThreadLock = null;
		/// <summary>
		/// Holds received bytes until a whole delimited message can be decoded, so a partial
		/// message survives across receive callbacks.
		/// </summary>
		private MemoryStream mBuffer = null;
		private List<Action> mPendingActions = null;
		/// <summary>
		/// Static, so the position in the port list survives between instances; -1 means the next
		/// TryNextPort starts at index 0.
		/// </summary>
		private static int mPortIndex = -1;
		/// <summary>
		/// When true, the next TryNextPort keeps the current index instead of advancing and then
		/// clears the flag. Connect rewinds the index to -1 only while the flag is false.
		/// </summary>
		public static bool CurrentPortSuccessful = false;


        // Public Connection State & Pending Actions ( Many are thread locked ) 
		public bool IsConnected { get { return ((mConnection != null) && (mConnection.IsConnected)); } }
		public bool IsAuthenticated { get { return mIsAuthenticated; } }
		public TypeModel ProtoBufModel { get { return mProtoBuffSerialiser; } }
		public long TimeOffsetMilli { get { return mTimeOffset; } } // Time in milliseconds
        /// <summary>
        /// Integer division truncates toward zero, so 2500 ms gives 2 and -2500 ms gives -2.
        /// </summary>
        public long TimeOffsetSeconds { get { return mTimeOffset / 1000U; } }
        /// <summary>
        /// Set only by ConnectionFailed; nothing in this class clears it.
        /// </summary>
        public bool HasConnectionFailed { get { return mConnectionFailed; } }

		// Dispose	

		public void Dispose()
		{
			// Tears down the socket, receive buffer, pending list, lock and every event
			// subscription. Init must run again before the instance receives data, because
			// OnDataReceived locks on mThreadLock.
			log.Info ("connection disposed");
			
			DisposeConnection();
			if(mBuffer != null)
			{
				mBuffer.Dispose();
				mBuffer = null;
			}
			if(mPendingActions != null) { mPendingActions.Clear(); mPendingActions = null; }
            mThreadLock = null;

			// Nulls the delegates first
			OnConnected = null;
			OnAuthenticated = null;
			OnPingResponse = null;
			OnErrorResponse = null;
			OnGenericResponse = null;
			OnActionEvent = null;
			mProtoBuffSerialiser = null;
		}


		// Initialise

		public void Init()
        {
			// Called by the constructor. It is also needed again after Dispose, which nulls each
			// of these fields.
			mProtoBuffSerialiser = new VCProto();
			mThreadLock = new object();
			mBuffer = new MemoryStream();
			mPendingActions = new List<Action>();
		}

        // Dispose
        public void DisposeConnection()
        {
            if (mConnection != null)
            {
                mConnection.Dispose();
                // Handlers are detached so the dropped connection object no longer reaches this
                // instance; ConnectToPort creates a new connection for every attempt.
                mConnection.DataReceived -= OnDataReceived;
                mConnection.Connected -= OnConnect;
                mConnection.ConnectFailed -= OnConnectFailed;
                mConnection.Errored -= OnConnectionError;
                mConnection.Disconnected -= OnDisconnect;

                mConnection = null;
            }
        }

		public void Reconnect()
        {
            // Marks the link unverified so the next PONG is treated as a discovery answer and
            // raises OnConnected again.
            DisposeConnection();
			mIsConnected = false;

			TryNextPort();
		}

		public void ClearAllRepeatingMessages()
		{
			// The connection is null before Connect and after DisposeConnection, and then there is
			// nothing to clear.
			if(mConnection == null) { return; }

			mConnection.ClearAllRepeating();
		}

		public void ClearRepeatingMessage(RepeatingSendHandle handle)
        {
			if(mConnection == null) { return; } // Probably disposed but not null'd yet

			mConnection.ClearRepeating(handle);
		}
			
		// Connection
		string mHostIP;
		string mHostName;
		int[] mPorts;

		bool mWaitingForInitialPing = false;
		bool mWaitingForPing = false;
		float mPingTimer;
		
		float mLastResponseTime = -1f;
		float mLastReceiveTime = -1f;
        protected int mSocketTimeoutIncrease = 0;

		bool mWarningMessageLogged = false;
		bool mKeepAlivePingTimedOutMessageShown = false;

		public void Connect(string hostname, string ip, int[] ports)
		{
            log.Info("Gateway Connection hostname - ", hostname, "  ip - ", ip);

			// Kept so Reconnect, OnConnectFailed and the DNS callback can retry with the same host
			// and ports.
			mHostName = hostname;
			mHostIP = ip;
			mPorts = ports;

			// if this current attempt ends of failing, we need to start at the beginning of port list
			// if it succeeds, this is set to true so we can stay with the correct port index
			if(GatewayConnection.CurrentPortSuccessful == false)
			{
				GatewayConnection.mPortIndex = -1;
			}

			TryNextPort();
		}

		/// <summary>
		/// Replaces the target IP with the text of a completed web request, then advances the port
		/// list with the new address.
		/// </summary>
		private void OnKxDnsResolved(WebService.Request wwwr)
		{
            DebugUtils.Assert(wwwr.www.isDone);

            mHostIP = wwwr.www.text;

            log.Info("DNS Resolved using BELVORA server: ", mHostIP);

			TryNextPort();
		}

        private void ConnectToPort()
        {
            // Cleared so a discovery timer from the previous attempt cannot fire against the new
            // socket; OnConnect re-arms it with a DISCOVERY ping.
            mWaitingForInitialPing = false;
			
			// Shows a one-based position, so index 0 of three ports logs as "1 out of 3".
			log.Info("PortIndex: " , (mPortIndex + 1), " out of ", mPorts.Length);
			log.Info ("ConnectToPort: ", mHostIP, ":", mPorts[mPortIndex]);
            DisposeConnection();

            // A fresh connection object per attempt, with all five handlers attached before
            // Connect is called.
            mConnection = new ConnectionAsyncEncrypted();
            mConnection.DataReceived += OnDataReceived;
            mConnection.Connected += OnConnect;
            mConnection.ConnectFailed += OnConnectFailed;
            mConnection.Errored += OnConnectionError;
            mConnection.Disconnected += OnDisconnect;
			
			try
			{
                // A synchronous throw is only logged; failures reported through ConnectFailed
                // reach OnConnectFailed, which advances the port list.
                mConnection.Connect(mHostName, mHostIP, mPorts[mPortIndex], SOCKET_TIMEOUT_MS + mSocketTimeoutIncrease);
			}
			catch(System.Exception ex)
			{
				log.Error("Socket Connect Error: " + ex);
			}
		}


        /// <summary>
        /// Returns true when an attempt was started. With three ports and the flag false, the index
        /// goes 0, 1, 2; the fourth call makes it 3, which is not below Length, so the game is told
        /// the gateway is unreachable and false is returned. A true flag keeps the index for
        /// exactly one call.
        /// </summary>
        protected bool TryNextPort()
        {
            try
            {
                // if current port successful is true then we stay at this index
                // if it is false we have to move to the next port. 
                // (if TryNextPort returns false down below we retry the 1st port)
                if (GatewayConnection.CurrentPortSuccessful == true)
                {
					GatewayConnection.CurrentPortSuccessful = false;
					log.Info ("current port successful. Using current portIndex: ",mPortIndex);
                }
                else
                {
                    mPortIndex++;
                }

                // A null port array throws here and lands in the catch below, which logs it and
                // returns false.
                if (mPortIndex < mPorts.Length)
                {
                    ConnectToPort();
                    return true;
                }
                else
                {
                    log.Error("Ran out of ports to connect to gateway: ", StringUtil.IntArrayToString(mPorts));
                    log.RemoteGameError("GATEWAY_FAILED_ALL_PORTS", "Could not connect to gateway on any of the provided ports");
					Game.Game.Inst.OnCommsDisconnection("Cannot connect to Gateway. Please check your internet connection", "ni");
                    return false;
                }
            }
            catch (System.Exception ex)
            {
                log.Error("CrossDomain Policy Exception: " + ex);
            }
            return false;
        }
			
		/// <summary>
		/// Copies and clears the list under the lock, so OnDataReceived can keep appending while
		/// Update works on the returned array. Null means there is nothing to process.
		/// </summary>
		private Action[] GetAllPendingActions()
		{
			// If we never initialised this class, it will throw an (okay) exception
			// outside the lock so we can just return
			if(mThreadLock == null) { return null; }

			lock(mThreadLock)
			{
				if(mPendingActions.Count == 0) { return null; }
				else
				{
					Action[] result = mPendingActions.ToArray();
					mPendingActions.Clear();
					return result;
				}
			}
		}
		
		/// <summary>
		/// Must run once per frame on the main thread. It advances the ping countdown, checks the
		/// heartbeat, then dispatches decoded actions. PUBLIC actions are handled here, and actions
		/// for every other handler go unchanged to OnActionEvent.
		/// </summary>
		public void Update()
        {
			UpdatePingTimers();

			CheckHeartBeat();
			
			// Thread to Main conversion is handled locally, so we could be put on the
			// background message thread if that was helpful
			Action[] actions = GetAllPendingActions();
			if(actions == null) { return; }

			//We received some response so stop the timer to search for a response
			StopLastResponseTimer();
			
			foreach(Action action in actions)
            {
				try
				{
					if(action.handler == ActionHandler.PUBLIC)
					{
						switch((Actions)action.actionId)
						{
							case Actions.AUTHENTICATE_RESPONSE:
							{
								// An authenticate response without a payload is dropped without
								// raising OnAuthenticated.
								if(action.payload != null)
								{
									AuthenticationResponse authResponse = ProtoBufferUtils.Decode<AuthenticationResponse>(mProtoBuffSerialiser, action.payload);
									mIsAuthenticated = authResponse.authenticated;
									log.Info("Request to authenticate successful: ", mIsAuthenticated);

                                    Game.Game.Inst.LoadingScreen.ItemFinishedLoading(0.5f);

									if(OnAuthenticated != null) { OnAuthenticated(authResponse); }
								}
								break;
							}
							case Actions.PONG:
							{
								// The first PONG after connecting verifies the link and raises
								// OnConnected. Later PONGs answer investigate or keep-alive pings
								// and only clear the ping wait.
								if(!mIsConnected)
								{
                                    Game.Game.Inst.LoadingScreen.ItemFinishedLoading(0.5f);
                                    log.Info("Pong Received from Gateway. Connection verified");

									mWaitingForInitialPing = false;
									mIsConnected = true;

									if(OnConnected != null) { OnConnected(); }
								}
								else
								{
									mWaitingForPing = false;									
									if(OnPingResponse != null) { OnPingResponse(); }
								}
								break;
							}
							case Actions.ERROR:
							{
								ErrorResponse error = ProtoBufferUtils.Decode<ErrorResponse>(mProtoBuffSerialiser, action.payload);
								log.Error ("Received error response. Error: ", System.Enum.GetName(typeof(ErrorCodes), error.errorCode), 
							    	", Message: ", error.errorMessage);
								
								if(OnErrorResponse != null) { OnErrorResponse(error.errorCode, error.errorMessage); }
								break;
							}
							case Actions.GENERIC_RESPONSE:
							{
					            GenericResponse genericResponse = ProtoBufferUtils.Decode<GenericResponse>(mProtoBuffSerialiser, action.payload);
					            log.Info("[GENERIC_RESPONSE] Success: ", genericResponse.success, ", Message: ", genericResponse.message);

								if(OnGenericResponse != null) { OnGenericResponse(genericResponse.success, genericResponse.message); }
								break;
							}
							default:
							{
								log.Warn("Received unhanded gateway message: ", System.Enum.GetName(typeof(Actions), (Actions)action.actionId));
								break;
							}
						}
					}
					else // not actions.PUBLIC
					{
						if(OnActionEvent != null) 
						{ 
							OnActionEvent(action); 
						}
					}
				}
				catch(System.Exception ex)
				{
					// Each action has its own try, so a failing message is reported remotely with
					// up to 50 payload bytes and the rest of the batch still runs.
					log.Remote ("CRITICAL.GatewayConnection.Update", "Failed processing network message. Handler: ", System.Enum.GetName(typeof(ActionHandler), action.handler),
					            ", Action: ", action.actionId, ", Timestamp: ", action.timestamp, ", Payload: ", strPayload(action), ". Exception: ", ex.ToString());
				}
			}
		}

        #region - Ping / Timeout Logic -

		/// <summary>
		/// When the countdown reaches zero, the discovery wait is checked first. Its timeout leads
		/// to Reconnect, while an ordinary ping timeout disconnects and disposes the connection.
		/// </summary>
		private void UpdatePingTimers()
		{
			// FOR PING TEST
			if (mWaitingForPing || mWaitingForInitialPing)
			{
				mPingTimer -= UnityEngine.Time.deltaTime;
				if (mPingTimer <= 0f)
				{
					log.Warn("Ping Timed Out");

					if(mWaitingForInitialPing)
					{
						mWaitingForInitialPing = false;
						OnFirstPingTimedOut();
					}
					else
					{
						mWaitingForPing = false;
						OnPingTimedOut();
					}
				}
			}
		}

		/// <summary>
		/// Runs only after the first PONG. Example: a message sent at t=10 with nothing received by
		/// t=15.1 logs once and sends an INVESTIGATE ping. More than 90 s since the last receive
		/// disconnects once instead.
		/// </summary>
		private void CheckHeartBeat()
		{
			if(!mIsConnected) { return; }
			
			//If we have exceeded the response timeout we need to alert somehow.
			if(mLastResponseTime >= 0 && UnityEngine.Time.time - mLastResponseTime > RESPONSE_TIMEOUT_WARNING && !mWarningMessageLogged)
			{
				log.Warn("RESPONSE_TIMEOUT_WARNING - Sent message without response in ", RESPONSE_TIMEOUT_WARNING, " seconds");
				mWarningMessageLogged = true;

				// FOR PING TEST
				PingGateway(GatewayPingType.INVESTIGATE);
			}
            // KEEP ALIVE --- 90 SECOND PING
			//Alert if it is still awhile before gaining a response
			else if(UnityEngine.Time.time - mLastReceiveTime > 90f && !mKeepAlivePingTimedOutMessageShown)
			{
                log.Info("bool - ", mKeepAlivePingTimedOutMessageShown);
                // This flag is never cleared in this class, so the keep-alive disconnect fires at
                // most once per instance.
                mKeepAlivePingTimedOutMessageShown = true;
				KeepAlivePingResponseNotReceived();
			}
		}


		/// <summary>
		/// Time.time is read inside a RunInMainThread callback, the thread Unity's Time API is
		/// meant for. Until that callback runs the value stays -1, which CheckHeartBeat treats as
		/// no pending send.
		/// </summary>
		private void StartLastResponseTimer()
		{
			//We sent a message, but want to check for the followup response. Reset the timer for the last response
			//and track how long it takes before we get a response
			mLastResponseTime = -1;
			Singleton<ThreadManager>.Inst.RunInMainThread(()=> 
				{
					mLastResponseTime = UnityEngine.Time.time;
				});
		}
		
		/// <summary>
		/// Resets the response clock both at once and through the main thread, and records the
		/// receive time for the 90-second watchdog. Clearing mWarningMessageLogged lets a later
		/// silence warn again.
		/// </summary>
		private void StopLastResponseTimer()
		{
			//We received some response so stop the timer to search for a response
			mLastResponseTime = -1;
			Singleton<ThreadManager>.Inst.RunInMainThread(()=> 
				{
					mLastResponseTime = -1;
				});

			Singleton<ThreadManager>.Inst.RunInMainThread (()=> 
				{
					mLastReceiveTime = UnityEngine.Time.time;
				});
			mWarningMessageLogged = false;
		}

		/// <summary>
		/// Builds a hex dump of at most 50 bytes. A payload of {0x0A, 0xFF} gives "len 2 data [0A
		/// FF ]", and an absent payload gives an empty string.
		/// </summary>
		private string strPayload(Action a)
		{
			string str = null;
			if(a.payloadSpecified)
			{
				int len = a.payload.Length;
				str = "len " + len + " data [";
				for(int i = 0; i < System.Math.Min(len, 50); ++i)
				{
					str += a.payload[i].ToString("X2") + " ";
				}
				str += "]";
			}
			return str ?? string.Empty;
		}
		
		#endregion
		
        // Gateway Requests
		
		public void Authenticate(
			com.belvora.net.proto.SocialNetwork devicePlatform,
			com.belvora.net.proto.SocialNetwork authPlatform,
			string authType,
			string authData,
			string clientIP,
			string trackingIds = "")
        {
		    // The answer comes back through Update as AUTHENTICATE_RESPONSE and is passed to
		    // OnAuthenticated.
		    UserInfo req = new UserInfo();
		    req.devicePlatform = devicePlatform;
		    req.authPlatform = authPlatform;
		    req.authType = authType;
		    req.authData = authData;
			req.clientIp = clientIP;
			req.trackingIds = trackingIds;
			req.clientVersion = Lib.Core.Utils.Singleton<Game.Config>.Inst.CLIENT_VERSION;
			req.clientTechnology = "unity";

		    SendMessageWithPayload(com.belvora.net.proto.ActionHandler.PUBLIC, (int)Actions.AUTHENTICATE, req);
		}

		/// <summary>
		/// Every ping type restarts the shared countdown at PING_TIMEOUT; only the answering PONG,
		/// handled in Update, clears the wait flags.
		/// </summary>
		public void PingGateway(GatewayPingType pingType)
		{
            if(pingType == GatewayPingType.DISCOVERY)
            {
                log.Info("Ping Gateway - Initial Discovery Test");
                mWaitingForInitialPing = true;
                Game.Game.Inst.LoadingScreen.ItemFinishedLoading(1f);
            }
			else if(pingType == GatewayPingType.INVESTIGATE)
			{
				log.Info("Ping Gateway - Investigate Recieve Timeout");
				
				mWaitingForPing = true;
			}
            else if (pingType == GatewayPingType.KEEPALIVE)
            {
                log.Info("Ping Gateway - KeepAlive");
            }
			mPingTimer = PING_TIMEOUT;
			
			SendMessage(ActionHandler.PUBLIC, (int)Actions.PING);
		}
		
		private void OnPingTimedOut()
		{
			//This also means our connection is dead
			log.Warn("Ping timed out. More than ", PING_TIMEOUT, " seconds has elapsed"); 

            // Reports the loss to the game, then disposes this instance, which also removes every
            // event subscriber.
            OnDisconnect(mConnection);
			Dispose();		
		}

		private void OnFirstPingTimedOut()
		{
			//own't clear the timeout incase we end up trying on the same port that HM sent us If HM is what solved our
			// connection problem.
			if(GatewayConnection.CurrentPortSuccessful == true) { return; }

            log.Warn("Initial Gateway Ping has timed out. Elapsed ", PING_TIMEOUT, " seconds"); 

			// Otherwise the unanswered discovery ping counts as a failed port, and the socket is
			// rebuilt on the next one.
			Reconnect();
		}

        private void KeepAlivePingResponseNotReceived()
        {
            log.Warn(90, " seconds elapsed without receiving a message. Keep alive ping should have been sent.");

            OnDisconnect(mConnection);
            Dispose();
        }



        #region - Message sending -

		public void SendMessageWithPayload<T>(ActionHandler handler, int action, T payload) where T : class
		{
			// Encodes the payload with the shared serialiser, then sends it inside an Action
			// envelope like every other message.
			SendMessageInternal(handler, action, ProtoBufferUtils.Encode<T>(mProtoBuffSerialiser, payload));
		}
		public void SendMessage(ActionHandler handler, int action)
		{
			SendMessageInternal(handler, action, null);
		}
		
		private void SendMessageInternal(ActionHandler handler, int action, byte[] data)
		{
			try
			{
                Action message = new Action();
                message.handler = handler;
                message.actionId = action;
                message.payload = data;

				// The Action envelope is written length-delimited, the same framing that
				// OnDataReceived splits incoming bytes by.
				using (MemoryStream ms = new MemoryStream())
				{
	                ProtoBufferUtils.EncodeDelimited(mProtoBuffSerialiser, ms, message);
					mConnection.Send(ms.ToArray(), 0, (int)ms.Length);
				}

				// Only a send that did not throw starts the response clock. A throw is logged with
				// extra lines for a null connection and a null payload.
				StartLastResponseTimer();
			}
			catch(System.Exception ex)
			{
				log.Warn ("Cannot Send Message. ", ex.ToString());
				if(mConnection == null) 
				{
					log.Warn("mConnection is null");
				}
				if(data == null)
				{
					log.Warn("data is null");
				}

			}
		}
		
		public RepeatingSendHandle SendMessageWithPayloadRepeating<T>(float interval, ActionHandler handler, int action, T payload) where T : class
		{
			return SendMessageRepeatingInternal(interval, handler, action, ProtoBufferUtils.Encode<T>(mProtoBuffSerialiser, payload));
		}
		public RepeatingSendHandle SendMessageRepeating(float interval, ActionHandler handler, int action)
        {
            return SendMessageRepeatingInternal(interval, handler, action, null);
		}
		
		/// <summary>
		/// Encoded once; the connection resends the same bytes every interval and returns a handle
		/// for ClearRepeatingMessage. On failure the caller gets RepeatingSendHandle.Empty, whose
		/// IsValid is false.
		/// </summary>
		private RepeatingSendHandle SendMessageRepeatingInternal(float interval, ActionHandler handler, int action, byte[] data)
		{
			try
			{
				Action message = new Action();
				message.handler = handler;
				message.actionId = action;
				message.payload = data;
				
                using (MemoryStream ms = new MemoryStream())
                {
					
					ProtoBufferUtils.EncodeDelimited<Action>(mProtoBuffSerialiser, ms, message);
					// Unlike SendMessageInternal, this does not start the response timer.
					return mConnection.SendRepeating(ms.ToArray(), interval);
				}
			}
			catch(System.Exception ex)
			{
				log.Warn ("Cannot Send Repeating Message. ", ex);
				if(mConnection == null) 
				{
					log.Warn("mConnection is null");
				}
				if(data == null) 
				{
					log.Warn("data is null");
				}
				return RepeatingSendHandle.Empty;
			}
		}

		#endregion
		
		#region - Events / Connection State/ Data -

		// Gateway Response Events
		public event System.Action OnConnected;
		public event System.Action<AuthenticationResponse> OnAuthenticated;
		public event System.Action OnPingResponse;
		public event System.Action<ErrorCodes, string> OnErrorResponse;
		public event System.Action<bool, string> OnGenericResponse;
		public event System.Action<Action> OnActionEvent;
		
		private void OnConnect(IConnection sender)
		{
            log.Info("Connected to Gateway");

            // An open socket is not yet treated as working; mIsConnected is set only when Update
            // receives the answer to this DISCOVERY ping.
            PingGateway(GatewayPingType.DISCOVERY);
		}
		
		private void OnDataReceived(IConnection sender, MemoryStream data)
		{
			//Ignore zero sized data, this can happen if the network connection was lost
			if(data == null || data.Length == 0) { return; }
			
			// Locked because GetAllPendingActions drains the same list and swaps it from Update.
			lock(mThreadLock)
			{
				data.WriteTo(mBuffer);
				
				Action decoded = null;
				while(true)
				{
					// Takes the buffer by ref and returns null once no complete message remains.
					// One chunk can therefore yield several actions, and a trailing partial
					// message waits for the next chunk.
					decoded = ProtoBufferUtils.DecodeDelimited<Action>(mProtoBuffSerialiser, ref mBuffer);
					if(decoded == null)
                    {
						break;
					}

					if(decoded.timestampSpecified)
                    {
                        // Gateway timestamp plus 20 ms minus local UTC millis: a timestamp of 1000
                        // against a local 900 gives an offset of 120.
                        mTimeOffset = ((long)decoded.timestamp + 20) - OSTime.GetUTCTimeMilli();
					}

                    // A compressed payload starts with a flag byte. The value 1 means the rest is
                    // zlib data to inflate; any other value means the rest is used as it is. The
                    // flag byte is stripped either way, so [0, A, B] becomes [A, B].
                    if ((decoded.handlerSpecified) &&
                        (decoded.handler == ActionHandler.ZLIB_COMPRESSED) &&
                        (decoded.payloadSpecified) &&
						(Lib.Core.Utils.Singleton<Game.Config>.Inst.CLIENT_VERSION > 0))
                    {
						// payload contains zlib compressed data, decompress it here
                        byte[] compressedData = new byte[decoded.payload.Length-1];
                        System.Array.Copy(decoded.payload, 1, compressedData, 0, decoded.payload.Length - 1);

                        if (decoded.payload[0] == 1)
                        {
                            decoded.payload = ZlibStream.UncompressBuffer(compressedData);
                        }
                        else
                        {
                            decoded.payload = compressedData;
                        }
                    }
					
					mPendingActions.Add(decoded);
				}
			}
		}
		
		private void OnConnectionError(System.Exception obj)
        {
			log.Error("ERROR.GatewayConnection.OnConnectionError", obj);
			log.Remote ("ERROR.GatewayConnection.OnConnectionError", string.Empty);
			// Any socket error is reported to the game as a disconnection, with the exception
			// message appended.
			Game.Game.Inst.OnCommsDisconnection("GatewayConnection" + obj.Message, "dc");
		}
		
		private void OnConnectFailed(IConnection sender)
        {
            if(sender.HasTimedOut)
            {
                // Only timeouts raise the allowance, 0 to 2000 to 4000 and so on, capped at 12000;
                // other failures retry with the same timeout.
                mSocketTimeoutIncrease = UnityEngine.Mathf.Min(mSocketTimeoutIncrease + GatewayConnection.SOCKET_TIMEOUT_INCREASE_AMOUNT, GatewayConnection.MAX_TIMEOUT_VALUE);
            }

            if (!TryNextPort())
            {
				// By this point TryNextPort has already informed the game; ConnectionFailed also
				// sets the failure flag and drops the socket.
				ConnectionFailed("SocketFailure");
			}
		}
		
		protected void OnDisconnect(IConnection sender)
		{
			log.Info ("OnDisconnect");
			Game.Game.Inst.OnCommsDisconnection("OnDisconnect", "dc");
		}
		
		protected void ConnectionFailed(string reason)
		{
			mConnectionFailed = true;
			DisposeConnection();
			
			log.Error("Connection failed: ", reason);
			log.Remote ("CRITICAL.GatewayConnection." + reason, "Failed to connect");
			Game.Game.Inst.OnCommsDisconnection("GatewayConnection. Connection failed: " + reason, "dc");
		}
		#endregion

	}
}
