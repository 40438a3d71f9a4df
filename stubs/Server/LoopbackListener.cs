// Stand-in for the game's servers: a TCP listener on 127.0.0.1 whose thread hands each connection it accepts on.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs.Server
{
	/// <summary>
	/// Listens on 127.0.0.1 (port 0: any free port; the bound port is Port) and, on its own thread, gives every
	/// accepted connection to its handler until it is stopped. The gateway, the HTTP endpoint and the combat socket
	/// each have one.
	/// </summary>
	internal sealed class LoopbackListener
	{
		private readonly string mName;
		private readonly Action<TcpClient> mOnAccepted;
		private TcpListener mListener;
		private Thread mThread;
		private volatile bool mRunning;

		public LoopbackListener(string name, Action<TcpClient> onAccepted)
		{
			mName = name;
			mOnAccepted = onAccepted;
		}

		public int Port { get; private set; }

		public bool Running { get { return mRunning; } }

		public void Start(int port)
		{
			mListener = new TcpListener(IPAddress.Loopback, port);
			mListener.Start();
			Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
			mRunning = true;
			mThread = new Thread(AcceptLoop);
			mThread.IsBackground = true;
			mThread.Name = mName;
			mThread.Start();
		}

		public void Stop()
		{
			mRunning = false;
			mListener.Stop();
		}

		// Waits until the thread has handed on its last connection.
		public void Join()
		{
			if (mThread != null)
			{
				mThread.Join(2000);
			}
		}

		private void AcceptLoop()
		{
			while (mRunning)
			{
				TcpClient client;
				try
				{
					client = mListener.AcceptTcpClient();
				}
				catch (SocketException)
				{
					break;
				}
				catch (ObjectDisposedException)
				{
					break;
				}
				mOnAccepted(client);
			}
		}
	}
}
