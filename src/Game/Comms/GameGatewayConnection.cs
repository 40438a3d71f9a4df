using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Process;

namespace Game.Comms
{
	/// <summary>
	/// Base of the connections that speak a text command protocol through the gateway (the base and sector
	/// services): holds the GameServiceProvider, says whether it can be used, and hands each received message
	/// on to Dispatch, split into tokens.
	/// </summary>
	public abstract class GameGatewayConnection : Disposable
	{
		private static Logger log = Log.GetLoggerForClass(typeof(GameGatewayConnection));

		protected GameServiceProvider mGatewayProvider;

		protected GameGatewayConnection(GameServiceProvider gatewayComms)
		{
			mGatewayProvider = gatewayComms;
		}

		/// <summary>The gateway is there and has authenticated the player, so commands can be sent.</summary>
		public bool Ready
		{
			get { return !IsDisposed && mGatewayProvider != null && mGatewayProvider.IsAuthenticated; }
		}

		/// <summary>The gateway socket is open.</summary>
		public virtual bool Connected
		{
			get { return !IsDisposed && mGatewayProvider != null && mGatewayProvider.IsConnected; }
		}

		protected abstract void Dispatch(string msg, int mapId = -1);

		protected void OnResponse(string msg)
		{
			OnResponse(msg, -1);
		}

		protected void OnResponse(string msg, int mapId)
		{
			if (IsDisposed || msg == null)
			{
				return;
			}

			try
			{
				Dispatch(msg, mapId);
			}
			catch (Exception e)
			{
				log.Remote("CRITICAL.GameGatewayConnection.OnResponse", "Failed dispatching message [", mapId, "]: ", msg, " Error: ", e);
			}
		}

		/// <summary>
		/// Splits a message into its space-separated tokens; with removeEmpty, runs of spaces count as one.
		/// </summary>
		protected static string[] GetAsTokens(string msg, bool removeEmpty)
		{
			return msg.Split(new char[] { ' ' }, removeEmpty ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);
		}
	}
}
