/*
 * Adds TLS on top of the asynchronous connection by building a NetworkStream and an SslStream over
 * the connected socket and running a client handshake; all later reads and writes go through the
 * SslStream. Setup runs in a fixed order: the connect callback, then certificate loading and
 * stream setup on the main thread, then the handshake callback, then FinaliseComplete. One timer
 * guards both the connect and the handshake, and mTimerType tells the timeout handler which phase
 * expired. mSendLock is shared by disposal, reads and writes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Lib.Engine.Comms {
	public sealed class ConnectionAsyncEncrypted : ConnectionAsync {
	    /// <summary>
	    /// Wraps the connected socket and owns it, and is rebuilt on every SetupSSLStream call.
	    /// </summary>
	    private NetworkStream mNetworkStream = null;
	    private SslStream mSslStream = null;
        /// <summary>
        /// Size of the last request handed to BeginWrite, which OnSendInternal reports back on
        /// every path.
        /// </summary>
        private int mSentBytes = 0;

		public ConnectionAsyncEncrypted() { }

        new private static Logger log = Log.GetLoggerForClass(typeof(ConnectionAsyncEncrypted));

        /// <summary>
        /// Logs the calling stack and closes the TLS stream before base disposal; a second call
        /// only logs a warning.
        /// </summary>
        override public void Dispose() {
            log.Info("Dispose\n", Environment.StackTrace);
            if(mIsDisposed) {
                log.Warn("Already disposed");
                return;
            }
            InternalDispose();
            base.Dispose();
        }

        /// <summary>
        /// Closes the SslStream under mSendLock, so it cannot disappear while OnReceiveInternal or
        /// OnSendInternal hold the same lock.
        /// </summary>
        override protected void InternalDispose() {
            log.Info("ConnectionAsyncEncrypted::InternalDispose");
            lock(mSendLock) {
                if(mSslStream != null) {
                    mSslStream.Close();
                    mSslStream = null;
                }
            }
			base.InternalDispose();
        }

        #region Setup Authenticated SSL Stream
        /// <summary>
        /// A completed, connected socket moves on to TLS setup; anything else is reported as a
        /// connect failure.
        /// </summary>
        override protected void OnConnectComplete(IAsyncResult ar) {
            if (mIsDisposed) return;
			if (mTimer != null) mTimer.Stop();
            log.Info("OnConnectComplete. IsComplete: ", ar.IsCompleted, " | Connected: ", mSocket.Connected);
            if (ar.IsCompleted && mSocket.Connected) {
                try {
                    // An EndConnect exception is only logged and setup still goes ahead;
                    // SetupSSLStream rechecks mSocket.Connected and disposes if the socket is
                    // unusable.
                    mSocket.EndConnect(ar);
                } catch(Exception ex) {
                    log.Error("Critical.Exception OnConnectComplete ", ex);
                }
				// Certificate loading and stream setup are queued to the main thread, and
				// X509Loader.Load runs before the SslStream is created.
				Singleton<ThreadManager>.Inst.RunInMainThread(() => {
                    X509Loader.Load();
					SetupSSLStream();
				});
            } else {
                OnConnectFailed();
            }
        }

		/// <summary>
		/// Returns true only once the handshake has started; a missing or disconnected socket
		/// disposes the connection and returns false, as does an exception from
		/// BeginAuthenticateAsClient.
		/// </summary>
		private bool SetupSSLStream() {
            log.Info("SetupSSLStream");
			if (mSslStream != null) {
				mSslStream.Close();
			}
			if (mNetworkStream != null) {
				mNetworkStream.Close();
			}
			if (mSocket == null || !mSocket.Connected) {
                log.Warn("Cannot SetupSSLStream. Socket - ", mSocket, " is not connected. Disposed - ", mIsDisposed);
                if(!mIsDisposed) Dispose();
                return false;
			}
			mNetworkStream = new NetworkStream(mSocket, true);
            if(mNetworkStream == null) {
                log.Error("failed to get stream from socket");
                return false;
            }
			// leaveInnerStreamOpen is false, so closing the SslStream also closes mNetworkStream
			// and, through ownership, the socket; ValidateServerCertificate decides whether the
			// server's certificate is accepted.
			mSslStream = new SslStream(mNetworkStream, false, ValidateServerCertificate);
			try {
                log.Info("Authenticating SSLStream: ", mHostName);
				// Marked as an Authentication timer so that OnAsyncTimedOut treats a stalled
				// handshake as a connect failure.
				StartTimer(TimerType.Authentication, mSocketTimeout);
                // The server certificate is checked against mHostName; no client certificates are
                // offered and revocation is not checked.
                mSslStream.BeginAuthenticateAsClient(mHostName, null, SslProtocols.Tls, false, OnSSLAuthenticateComplete, null);
				return true;
			} catch (Exception exception) {
				log.Remote("Exception on ConnectionAsyncEncrypted::SetupSSLStream", "Exception on Authenticating SslStream: ", exception);
				return false;
			}
        }

        /// <summary>
        /// A failed handshake, including a certificate rejected by ValidateServerCertificate, shows
        /// up as an exception from EndAuthenticateAsClient and becomes OnConnectFailed; success
        /// stops the timer and hands off to FinaliseComplete.
        /// </summary>
        private void OnSSLAuthenticateComplete(IAsyncResult ar) {
            log.Info("OnSSLAuthenticateComplete");
			if (mSslStream == null) {
                log.Info("OnSSLAuthenticateComplete - mSslStream is null");
                return;
            }
            try {
				mSslStream.EndAuthenticateAsClient(ar);
            } catch(Exception ex) {
                log.Error("Error on mSslStream.EndAuthenticateAsClient ", ex);
                OnConnectFailed();
                return;
            }
            if (mIsDisposed) return;
			if (mTimer != null) mTimer.Stop();
            log.Info("OnSSLAuthenticateComplete: ", ar.IsCompleted);
            FinaliseComplete();
        }

        /// <summary>
        /// Accepts the certificate when there are no policy errors, or for any error when BUILD_ENV
        /// is "sandbox"; otherwise it logs the certificate and chain details and returns false,
        /// which makes the handshake fail.
        /// </summary>
        public bool ValidateServerCertificate(
                    	object sender,                
						X509Certificate certificate,
                        X509Chain chain,
                        SslPolicyErrors sslPolicyErrors)
        {
            log.Info("ValidateServerCertificate");
            if (sslPolicyErrors == SslPolicyErrors.None) {
                return true;
            }
            if (Singleton<Game.Config>.Inst.BUILD_ENV == "sandbox") {
                log.Warn("Sandbox build. Skipping ServerCertificate Validation");
                return true;
            }
            log.Remote("ConnectionAsyncEncrypted::Certificate Error", sslPolicyErrors);
            log.Info("Is Authenticated: ", mSslStream.IsAuthenticated);
            if(mSslStream.RemoteCertificate != null) {
                log.Info(mSslStream.RemoteCertificate.Subject, " | ", mSslStream.RemoteCertificate.Issuer);
            }
            if (certificate == null) {
                log.Error("Certificate is null");
            } else {
                log.Info("Cert Data: ", certificate.Issuer, " | ", certificate.Subject, " | ", certificate.GetFormat(), " | ", certificate.GetEffectiveDateString(), " | ", certificate.GetExpirationDateString());
            }
            foreach(X509ChainStatus chainStatus in chain.ChainStatus) {
                log.Info("Chain Status Element: ", chainStatus.StatusInformation);
            }
            return false;
        }
        #endregion Setup Authenticated SSL Stream

        #region SSLStream receiving
        /// <summary>
        /// Starts one read of up to BUFFER_SIZE bytes into mRecvBuffer with OnReceive as the
        /// callback; IsReceiving stays true until OnReceiveInternal runs.
        /// </summary>
        override protected void BeginReceiveInternal() {
            if (mIsDisposed || mSslStream == null) {
                log.Warn("BeginReceiveInternal:: Is Disposed - ", mIsDisposed, " or mSslStream is null - " , mSslStream);
                return;
            }
            IsReceiving = true;
            try {
                mSslStream.BeginRead(mRecvBuffer, 0, BUFFER_SIZE, new AsyncCallback(OnReceive), null);
            } catch (Exception exception) {
                log.Error("BeginReceiveInternal::Exception: ", exception.Message);
                OnError(exception );
            }
        }

        /// <summary>
        /// Returns EndRead's count (0 at the end of the TLS stream), or -1 when the stream is
        /// already gone or EndRead threw; exceptions are logged here and not passed on.
        /// </summary>
        override protected int OnReceiveInternal(IAsyncResult ar) {
            IsReceiving = false;

            int bytesRead = -1;
            try {
                lock (mSendLock) {
                    if(mSslStream != null) {
                        bytesRead = mSslStream.EndRead(ar);
                    }
                }
            } catch (SocketException ex) {
                log.Error("OnReceiveInternal::SocketException on SSLStream EndRead:", ex.Message);
            } catch (System.IO.IOException ex) {
                log.Error("OnReceiveInternal::IOException on SSLStream EndRead:", ex.Message);
            } catch (InvalidOperationException ex) {
                log.Error("OnReceiveInternal::InvalidOperation on SSLStream EndRead:", ex.Message);
            } catch (Exception ex) {
                log.Error("mSocket connected - ", mSocket.Connected);
                log.Error("OnReceiveInternal:: exception: ", ex.Message);
            }
            return bytesRead;
        }
        #endregion SSLStream receiving

        #region SSLStream sending
        override protected void InternalSend(SendRequest head) {
            if (mIsDisposed) return;
            mSentBytes = head.Count;
			if (mSslStream != null) {
				mSslStream.BeginWrite(head.Buffer, head.Offset, head.Count, OnSend, mNetworkStream);
			} else {
				log.Error("InternalSend:: ConnectionAsyncEncrpted Error", "socket - ", mSslStream, " is not connected");
			}
        }

        /// <summary>
        /// Ends the write and flushes under mSendLock; on every path, including disposal, a missing
        /// or unwritable stream, or an exception, it returns the size recorded by InternalSend.
        /// </summary>
        override protected int OnSendInternal(IAsyncResult result) {
            if (mIsDisposed) return mSentBytes;
            if (mSslStream == null || !mSslStream.CanWrite) {
				log.Error("OnSendInternal::SSLStream isn't ready. sslstream = ", mSslStream, "\n", Environment.StackTrace);
				return mSentBytes;
            }
            try {
                lock (mSendLock) {
                    mSslStream.EndWrite(result);
                    mSslStream.Flush();
                }
            } catch (SocketException ex) {
                log.Error("OnSendInternal::SocketException on SSLStream EndWrite: ", ex.Message);
            } catch (System.IO.IOException ex) {
                log.Error("OnSendInternal::IOException ", ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            } catch (Exception ex) {
                log.Error("OnSendInternal::Exception ", ex.Message);
            }
            return mSentBytes;
        }
        #endregion SSLStream sending

        /// <summary>
        /// Both setup phases, Connect and Authentication, end in OnConnectFailed; any other timer
        /// type is reported remotely and raised as an error with no exception.
        /// </summary>
        override protected void OnAsyncTimedOut(object sender, System.Timers.ElapsedEventArgs args) {
            log.Error("OnAsyncTimedOut: ", mTimerType);
			mHasTimedOut = true;
            if (mTimerType == TimerType.Connect) {
                OnConnectFailed();
            } else if (mTimerType == TimerType.Authentication) {
                OnConnectFailed();
            } else {
                log.Remote("Invalid Timeout Type", "ConnectionAsync::OnAsyncTimeout timer type not handled: ", mTimerType);
                OnError(null);
            }
        }
    }
}
