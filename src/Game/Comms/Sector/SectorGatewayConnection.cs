/*
 * Sends sector map commands to the game gateway as short text strings and forwards incoming meta
 * messages to a sector messenger. Every outgoing call goes through Out, which sends the string for
 * a map id and drops it when the connection is disabled or already disposed. Object commands are
 * wrapped by Command as "c <objectId> <cmd>". Incoming messages arrive through the gateway's
 * OnMetaMessage event, which is subscribed in the constructor and removed in Dispose, and Dispatch
 * tokenizes each one before passing it on.
 */
using Game.Descriptor;
using Game.Leaderboard;

using Lib.Core.Logging;

namespace Game.Comms.Sector
{
	public sealed class SectorGatewayConnection : GameGatewayConnection , ILeaderboardComms
	{
		private static Logger log = Log.GetLoggerForClass(typeof(SectorGatewayConnection));

		private ISectorMessenger mMsg;
		/// <summary>
		/// Starts enabled. Enable(false) keeps the connection but logs and drops outgoing messages,
		/// and Dispose also sets this to false.
		/// </summary>
		private bool mEnabled = true;

		public SectorGatewayConnection( GameServiceProvider gatewayComms, ISectorMessenger msg ) : base( gatewayComms )
		{
			mMsg = msg;
			mGatewayProvider.OnMetaMessage += OnResponse;
		}
		
		public override void Dispose()
		{
			// The handler is removed before the provider is nulled, because afterwards there is no
			// reference left to detach it from.
			if( mGatewayProvider != null )
				mGatewayProvider.OnMetaMessage -= OnResponse;

			mGatewayProvider = null;
			mMsg = null;
			mEnabled = false;

			base.Dispose();
		}
		
		protected override void Dispatch( string msg , int mapId = -1 )
		{
			mMsg.DispatchMeta( msg , GetAsTokens( msg , false) , mapId );
		}

		public void Enable( bool enabled )
		{
			mEnabled = enabled;
		}

		private void Out( int mapId, string str )
		{
			// After Dispose the provider is null, so later sends only log a warning.
			if( mGatewayProvider == null )
			{
				log.Warn( "Comms have been disposed" );
				return;
			}
			
			if( mEnabled )
			{
				log.Info( "SendSectorMessage[" , mapId , "] " , str );
				mGatewayProvider.SendSectorMessage( mapId , str );
			}
			else
			{
				log.Info( "IgnoredSendSectorMessage[" , mapId , "] " , str );
			}
		}

		private void Command( int mapId, string objectId, string cmd )
		{
			// For example, MoveMeta(5, "ob1", 10, 20, "7") sends "c ob1 m,10,20,7" to map 5.
			Out( mapId, NewString.Append("c ").Append(objectId).Append(' ').Append(cmd).ToString() );
		}


		#region Handlers

		public void Disconnect() { Dispose(); }
		public void ConnectToMeta( int mapId ) { Out( mapId, "n " + mapId ); }
		public void ConnectToMetaFleet( int mapId ) { Out( mapId, "f " + mapId ); }
		public void ConnectToMetaFleetExtended( int mapId ) { Out( mapId, "f+ " + mapId ); }
		/// <summary>
		/// Unlike the connect commands, the disconnect string carries no map id; the map travels
		/// only as the send argument.
		/// </summary>
		public void DisconnectMeta( int mapId ) { Out( mapId, "x" ); }
		public void Reset( int mapId, string resetOptions ) { Out( mapId, NewString.Append("r ").Append(mapId).Append(' ').Append(resetOptions).ToString() ); }
		public void CreateFleets( int mapId , string fleetPath) { Out( mapId, "fx "+fleetPath); }
		
		public void SendCommand( int mapId, string objectId, string command ) { Command( mapId, objectId, command ); }
		public void MoveMeta( int mapId, string objectId, int x, int y, string targetMapId ) { Command( mapId, objectId, NewString.Append("m,").Append(x).Append(',').Append(y).Append(',').Append(targetMapId).ToString() ); }
		public void Warp( int mapId, string objectId, int x, int y ) { Command( mapId, objectId, NewString.Append("w,").Append(x).Append(",").Append(y).ToString() ); }
		public void WarpOut( int mapId, string objectId ) { Command( mapId, objectId, "ps" ); }
		/// <summary>
		/// An empty target type drops the trailing field, giving "a,t1" instead of "a,t1,s".
		/// </summary>
		public void Attack( int mapId, string objectId, string targetId, string targetType ) { Command( mapId, objectId, NewString.Append("a,").Append(targetId).Append(targetType.Length > 0 ? ","+targetType : string.Empty).ToString() ); }
		public void Mine( int mapId, string objectId, string targetId ) { Command( mapId, objectId, "mn,"+targetId); }
		public void Release( int mapId, string objectId, string playerId ) { Command( mapId, objectId, "rl,"+playerId ); }
		public void Recall( int mapId, string objectId ) { Command( mapId, objectId, "rc" ); }
		/// <summary>
		/// Sends "p &lt;mapId&gt; c &lt;objectId&gt; rc", building the recall string itself rather
		/// than going through Command.
		/// </summary>
		public void RecallP( int mapId, string objectId ) { Out( mapId, NewString.Append("p ").Append(mapId).Append(" c ").Append(objectId).Append(" rc").ToString() ); }
		public void Guard( int mapId, string objectId, string targetId ) { Command( mapId, objectId, "g,"+targetId ); }
		public void Escort( int mapId, string objectId, string targetId ) { Command( mapId, objectId, "e,"+targetId ); }
		public void DisbandEscort( int mapId, string objectId ) { Command( mapId, objectId, "de" ); }
		/// <summary>
		/// The debug text is sent as is, with no prefix.
		/// </summary>
		public void DebugCommand( int mapId, string debugMsg ) { Out( mapId, debugMsg ); }
		public void RequestLeaderBoard( int mapId , string query ) { Out( mapId , NewString.Append( "lbrd " ).Append( query ).ToString() ); }
		public void Ping( int mapId , string timeStamp ) { Out( mapId , "cping " + timeStamp ); }
		
		#endregion
	}
}
