/*
 * Converts persisted server events into HUD notifications and feed entries, and also holds the
 * framework player-settings round trip and controller registration. CreatePersistentNotification
 * reads a timestamp and a feed flag from persistTokens, and an event code and its arguments from
 * eventTokens. It compares the timestamp with the base controller's last feed read time to decide
 * whether a HUD pop-up is still due, and fills the shared feedBuilder context before resolving
 * localised templates. Sounds play only after mInitialPersistentEventsReceived is set, so replayed
 * history stays silent. A failed settings save triggers a fresh fetch, which replaces
 * mFrameworkPlayerSettings or sets it to null.
 */
using System;
using System.Text;
using System.Xml.XPath;
using UnityEngine;
using ProtoBuf;
using Ionic.Zlib;

using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Audio;
using Game.Comms.Framework;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Controllers.Fleet;

using Game.Descriptor;
using Game.Descriptor.Framework;



using Game.UIControllers;

using Game.UIControllers.HullSelector;


using Game.Entity;






namespace Game.Entity
{
	public partial class RootView : Singleton<RootView>
	{
		/// <summary>
		/// Token layout as read below: eventTokens[1] is an id, [2] the event code and [3] onward
		/// the event arguments; persistTokens[1] is a numeric timestamp, [2] the feed flag, and
		/// [3]/[4] carry extra fields for upgrade and alliance events. A code that matches no case
		/// falls through the switch with no effect.
		/// </summary>
		public void CreatePersistentNotification ( string[] persistTokens, string[] eventTokens )
		{
			// Used as the argument bound into the click callbacks of the research, upgrade and
			// module cases, and as the fleet lookup key for fleet returns.
			string _id = eventTokens[1];
			
			// Both managers are created at the end of Init; an event that arrives before then is
			// dropped with no notification and no feed entry.
			if ( mHUDNotificationManager != null && mFeedManager != null )
			{
				// _time is the float form given to notifications, while epochTime keeps the raw
				// value for feed ordering and the read check; long.Parse throws if the token is
				// not an integer.
				float _time = ServerTimeStampToFloat( persistTokens[1] );
				
				long epochTime = long.Parse( persistTokens[1] );
				
				// An event at or before the last feed read counts as read. For example, epochTime
				// 1000 with LastFeedReadTime 1200 gives true, so no HUD notification is raised,
				// though a feed entry can still be added.
				bool hasBeenRead = (epochTime <= mBaseController.LastFeedReadTime);
				
				// Any value other than "0", an empty string included, adds a feed entry.
				bool addToFeed = (persistTokens[2] != "0");

                // Cases match the code constants declared in RootView.cs; the literal "j" has the
                // same value as EVENT_ALLIANCE_JOINED.
                switch (eventTokens[2])
                {
					case EVENT_LEVELUP:
						// The feedBuilder context is shared by most cases, so each case clears the
						// keys it sets before writing them, and values from an earlier event never
						// leak into this event's templates.
						Context ctx0 = Context.Root.Get( "dialog.notificationController.feedBuilder" );
						
						string _newLvl = eventTokens[3];
						int newLvl;
						// If the text is not numeric, newLvl stays 0 while the raw string is still
						// shown in the text.
						int.TryParse( _newLvl, out newLvl );
						
						log.Info("CreatePersistentNotification: EVENT_LEVELUP - New Level - ", _newLvl);
						
						ctx0.ClearData( "level" );
						
						ctx0[ "level" ] = _newLvl;
						
						if ( !hasBeenRead )
						{
							// Process resolves the bracketed string-table key against ctx0, so the
							// lower line can show the level just stored.
							mHUDNotificationManager.AddNotification( "Player", "levelup", 
								Context.Root.Process("[/s.notification_LevelUp_upper]"),
								ctx0.Process("[/s.notification_LevelUp_lower]"), 
								true, true, true, false, _time, "Base", 15, null );
							
							// Play Audio if this is a current event not pertsit
							if ( mInitialPersistentEventsReceived == true )
								AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uilevelup", null));

							
							// compare level with previous level to determine whether to show popup or not
							if ( mPreviousLevel == -1 )
							{
								// mPreviousLevel starts at -1, so the first unread level-up
								// records the previous level only when a fifth token exists. A
								// guest prompt on that first event depends on that token, while
								// any later unread level-up calls OnGuestLevelUp for a guest
								// directly.
								if ( eventTokens.Length > 4 )
								{
									// int.Parse throws on a non-numeric token.
									int _prevLvl = int.Parse(eventTokens[4]);
									mPreviousLevel = _prevLvl;
									
									if ( IsGuest() == true )
										OnGuestLevelUp( newLvl );
								}
							}
							else
							{
								if ( IsGuest() == true )
									OnGuestLevelUp( newLvl );
							}
						}
			
			
						// The feed entry depends only on the flag, not on the read state, so old
						// level-ups still reach the feed.
						if ( addToFeed == true )
						{
							mFeedManager.AddFeedData( "Player", ctx0.Process("[/s.feed_BaseLevel]"), epochTime, null, string.Empty );
						}
						break;
					
					case EVENT_PURCHASED_COINS:
						Context ctxU = Context.Root.Get( "dialog.purchaseCoinsEvt" );
						
						// int.Parse throws if the amount token is not numeric.
						ctxU[ "amount" ] = int.Parse(eventTokens[3]);

						if ( !hasBeenRead )
						{
							const string strCoinsPurchasedLine1 = "[/s.unity_purchased_coins_event_line1]";
							const string strCoinsPurchasedLine2 = "[/s.unity_purchased_coins_event_line2]";
		
							string strEventText  = ctxU.Process(strCoinsPurchasedLine1);
							string strEventText2 = ctxU.Process(strCoinsPurchasedLine2);
		
							mHUDNotificationManager.AddNotification("PurchaseCoins", "purchasedCoins",
					                                strEventText, strEventText2, true, true, true, false,
					                                _time, "Base,Planet,Sector", 15, null);
						}
						if ( addToFeed == true )
						{
							const string strCoinsPurchasedFeed = "[/s.unity_purchased_coins_feed]";
							mFeedManager.AddFeedData("PurchaseCoins", ctxU.Process(strCoinsPurchasedFeed), epochTime, null, string.Empty);
						}
						break;
					
					case EVENT_RESEARCHCOMPLETE:
						// The shared builder is reset to length 0 before use; for example, token
						// "42" gives the path "objects.42.researchItem".
						StringBuilder sbR = StringUtil.EmptyStringBuilder;
						sbR.Length = 0;
						
						string sbRstr = sbR.Append( "objects." ).Append( eventTokens[3] ).Append( ".researchItem" ).ToString();
									
						Context ctxR = Context.Root.Get( sbRstr );
			
						// When no research descriptor exists at that path, the event adds neither
						// a feed entry nor a notification.
						if ( ctxR != null )
						{
							if ( addToFeed == true )
							{
								// The feed entry and the notification both open through
								// OnResearchCompleteClick with the same event id.
								mFeedManager.AddFeedData( "Research", ctxR.Process("[/s.feed_ResearchComplete]"), epochTime, Call.Make<string>( OnResearchCompleteClick, _id ), string.Empty );
							}

							if ( !hasBeenRead )
							{
								mHUDNotificationManager.AddNotification( "Research", "research." + eventTokens[3],
									ctxR.Process("[/s.notification_ResearchComplete_upper]"),
									ctxR.Process("[/s.notification_ResearchComplete_lower]"), 
									true, true, true, false, _time, "Base", 20, Call.Make<string>( OnResearchCompleteClick, _id ) );
								
								// Play Audio if this is a current event not pertsit
								if ( mInitialPersistentEventsReceived == true )
									AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiresearchcomplete", null));
							}
						}
						break;
					
					case EVENT_UPGRADECOMPLETE:
						// "objects.[#].tag"						
						string toType = Context.Root.Process( StringUtil.EmptyStringBuilder.Append( "[objects." ).Append( eventTokens[3] ).Append( ".tag]" ).ToString() );
					
						// ------
						// Feed Build
						Context ctxG = Context.Root.Get( "dialog.notificationController.feedBuilder" );
						
						ctxG.ClearData( "name" );
						ctxG.ClearData( "level" );
						
						ctxG[ "name" ] = Context.Root.Process( StringUtil.EmptyStringBuilder.Append( "[objects." ).Append( eventTokens[3] ).Append( ".name]" ).ToString() );
						// Formats the level from persistTokens[3] through FormatRomanNumeralStr
						// before the templates read it.
						ctxG[ "level" ] = StringUtil.FormatRomanNumeralStr( persistTokens[3] ); //format number
						
						
						// The two branches differ only in the feed template key; the notification,
						// its click target and its sound are identical.
						if ( toType == "Outpost" )
						{
							//Feed
							if ( addToFeed == true )
							{
								Context ctxFeed = ctxG;
								// Feed clicks go through OnClosePlayerSettingsAndLocateModule,
								// while the notification click below uses OnLocateModule.
								mFeedManager.AddFeedData( "Building", ctxFeed.Process("[/s.feed_BridgeUpgradeComplete]"), epochTime, Call.Make<string>( OnClosePlayerSettingsAndLocateModule, _id ), string.Empty );
							} // if add to feed
							
							//Notification
							if ( !hasBeenRead )
							{
								mHUDNotificationManager.AddNotification(  
									"Building", "upgrade." + eventTokens[3], 
										Context.Root.Process("[/s.notification_UpgradeComplete_upper]"), ctxG.Process("[/s.notification_UpgradeComplete_lower]"), 
											true, true, true, false, _time, "Base", 20, Call.Make<string>( OnLocateModule, _id ) );
								
								// Play Audio if this is a current event not pertsit
								if ( mInitialPersistentEventsReceived == true )
									AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimoduleupgradecomplete", null));
							}
						}
						else
						{
							//Feed
							if ( addToFeed == true )
							{
								Context ctxFeed = ctxG;
								mFeedManager.AddFeedData( "Building", ctxFeed.Process("[/s.feed_UpgradeComplete]"), epochTime, Call.Make<string>( OnClosePlayerSettingsAndLocateModule, _id ), string.Empty );
							} // if add to feed
							
							//Notification
							if ( !hasBeenRead )
							{
								mHUDNotificationManager.AddNotification( 
									"Building", "upgrade." + eventTokens[3], 
										Context.Root.Process("[/s.notification_UpgradeComplete_upper]"), ctxG.Process("[/s.notification_UpgradeComplete_lower]"),
										true, true, true, false, _time, "Base", 20, Call.Make<string>( OnLocateModule, _id ) );
								
								// Play Audio if this is a current event not pertsit
								if ( mInitialPersistentEventsReceived == true )
									AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimoduleupgradecomplete", null));
							}
						}
            
						break;

                    case EVENT_MODULECOMPLETE:
						Context ctxA = Context.Root.Get( "dialog.notificationController.feedBuilder" );
						
						ctxA.ClearData( "name" );
						// The module's display name is resolved from its descriptor and stored for
						// the construction templates.
						ctxA[ "name" ] = Context.Root.Process( StringUtil.EmptyStringBuilder.Append( "[objects." ).Append( eventTokens[3] ).Append( ".name]" ).ToString() );
					
						if (addToFeed == true)
						{
							mFeedManager.AddFeedData("Building", ctxA.Process("[/s.feed_ConstructionComplete]"), epochTime, Call.Make<string>( OnClosePlayerSettingsAndLocateModule, _id ), string.Empty);
                    	}
					
						if (!hasBeenRead)
						{
							// The notification key is "construct." plus the object id, the same
							// prefix the module-edit case uses.
							mHUDNotificationManager.AddNotification( 
								"Building", "construct." + eventTokens[3],
									Context.Root.Process("[/s.notification_ConstructionComplete_upper]"), ctxA.Process("[/s.notification_ConstructionComplete_lower]"),
									true, true, true, false, _time, "Base", 6, Call.Make<string>( OnLocateModule, _id ) );
							
							// Play Audio if this is a current event not pertsit
							if ( mInitialPersistentEventsReceived == true )
								AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimodulebuildcomplete", null));
						}
						break;
					
					case EVENT_MODULEEDITCOMPLETE:
						// A module edit adds no feed entry, and it reuses the construction lower
						// template with only a different upper line.
						string tMname = Context.Root.Process( StringUtil.EmptyStringBuilder.Append("[objects.").Append(eventTokens[3]).Append(".name]").ToString() );
						
						Context ctxM = Context.Root.Get( "dialog.notificationController.feedBuilder" );
						
						ctxM.ClearData( "name" );
						ctxM[ "name" ] = tMname;
						
						if ( !hasBeenRead )
						{
							mHUDNotificationManager.AddNotification( "Building", "construct." + eventTokens[3],
								Context.Root.Process("[/s.notification_ModuleConfigComplete_upper]"), ctxM.Process("[/s.notification_ConstructionComplete_lower]"),
								true, true, true, false, _time, "Base", 6, Call.Make<string>( OnLocateModule, _id ) );
							
							// Play Audio if this is a current event not pertsit
							if ( mInitialPersistentEventsReceived == true )
								AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uimodulebuildcomplete", null));
						}
						break;
					
					case EVENT_BLUEPRINTPIECE:
						StringBuilder sbN = StringUtil.EmptyStringBuilder;
						sbN.Length = 0;
					
						// This uses the whole descriptor context at "objects.<id>", not a sub-key,
						// so the lower template resolves against the piece's own fields.
						string pieceDescriptorPath = sbN.Append( "objects." ).Append( eventTokens[3] ).ToString();
					
						Context pieceCtx = Context.Root.Get( pieceDescriptorPath );
						
						
						// A blueprint piece never adds a feed entry, and it needs both a
						// descriptor and an unread state.
						if ( pieceCtx != null && !hasBeenRead )
						{
							mHUDNotificationManager.AddNotification( "Blueprint", "blueprintPiece." + eventTokens[3],
								Context.Root.Process("[/s.notification_BlueprintPiece_upper]"), pieceCtx.Process("[/s.notification_Blueprint_lower]"),
								true, true, true, false, _time, "Base,Planet,Sector", 20, Call.Make<string>( OnBlueprintNotificationClick, pieceDescriptorPath ) );
							
							// Play Audio if this is a current event not pertsit
							if ( mInitialPersistentEventsReceived == true )
								AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiblueprintpiece", null));
						}
						break;
					
					case EVENT_BLUEPRINTCOMPLETE:
						StringBuilder sbP = StringUtil.EmptyStringBuilder;
						sbP.Length = 0;
					
						// This builds the same "objects.<id>" path as the piece case; if no
						// descriptor is found, the whole event is skipped.
						string blueprintDescriptorPath = sbP.Append( "objects." ).Append( eventTokens[3] ).ToString();
					
						Context blueprintCtx = Context.Root.Get( blueprintDescriptorPath );
						
						if ( blueprintCtx != null )
						{
							if ( addToFeed == true )
							{
								mFeedManager.AddFeedData( "Blueprint", blueprintCtx.Process("[/s.feed_BlueprintComplete]"), epochTime,
									Call.Make<string>( OnBlueprintNotificationClick, blueprintDescriptorPath ), string.Empty );
							}
							
							if ( !hasBeenRead )
							{
								mHUDNotificationManager.AddNotification( "Blueprint", "blueprint." + eventTokens[3],
									Context.Root.Process("[/s.notification_BlueprintComplete_upper]"), blueprintCtx.Process("[/s.notification_Blueprint_lower]"),
									true, false, true, false, _time, "Base,Planet,Sector", 20, Call.Make<string>( OnBlueprintNotificationClick, blueprintDescriptorPath ) );
                	
								// Play Audio if this is a current event not pertsit
								if ( mInitialPersistentEventsReceived == true )
									AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uiblueprintcomplete", null));
							}
						}
						break;
				
					case EVENT_CONSTRUCTIONCOMPLETE:
						// Build
						string shipType = Context.Root.Process( StringUtil.EmptyStringBuilder.Append("[instances.base.").Append(eventTokens[3]).Append(".type.name]").ToString() );
						
						Context ctxL = Context.Root.Get( "dialog.notificationController.feedBuilder" );
						ctxL.ClearData( "name" );
						ctxL[ "name" ] = shipType;
						
						//Feed
						if ( addToFeed == true )
						{
							// Uses callbacks with no argument; the feed uses
							// OnConstructionCompleteFeedClick while the notification uses
							// OnConstructionCompleteClick.
							mFeedManager.AddFeedData( "Ship", ctxL.Process("[/s.feed_ShipComplete]"), epochTime, Call.Make( OnConstructionCompleteFeedClick ), string.Empty );
						}
						
						//Notification
						if ( !hasBeenRead )
						{
							mHUDNotificationManager.AddNotification( "Ship", "shipComplete." + eventTokens[3],
								Context.Root.Process("[/s.notification_ShipComplete_upper]"), ctxL.Process("[/s.notification_ShipComplete_lower]"),
								true, true, true, false, _time, "Base", 20, Call.Make( OnConstructionCompleteClick ) );
							
							// Play Audio if this is a current event not pertsit
							if ( mInitialPersistentEventsReceived == true )
								AudioEngine.Inst.Play(AudioEngine.Inst.GetSoundFromBankName("uishipcomplete", null));
						}
						break;
					
					case EVENT_FLEETRETURN:
						// A fleet return adds no feed entry; it only raises a notification while
						// unread.
						if ( !hasBeenRead )
						{
							// The event id in eventTokens[1] serves as the base id for the fleet
							// lookup, and the fleet's context feeds the lower text.
							ProxyFleet proxyFleet = FleetManager.Inst.GetFleetFromBaseId( eventTokens[1] );
							
							// The sound needs both the end of the initial replay and a current
							// BaseView; it is placed at the listener position.
							if ( mInitialPersistentEventsReceived == true && CurrentView is BaseView )
							{
								SoundInitParams sip = AudioEngine.Inst.GetSoundFromBankName("uifleetreturned", proxyFleet);
								
								sip.SetPos(AudioEngine.Inst.ListenerPosition);
								
								AudioEngine.Inst.Play(sip);
							}
                	
							// This case passes Time.time instead of the event's own timestamp, so
							// the notification carries the current client time.
							mHUDNotificationManager.AddNotification( 
								"FleetManagement", "fleetReturn." + eventTokens[1],
									Context.Root.Process("[/s.notification_FleetReturn_upper]"), proxyFleet.CurrentContext.Process("[/s.notification_FleetReturn_lower]"),
									true, true, true, false, Time.time, "Base,Planet,Combat,Sector", 25,
									Call.Make<string>(OnFleetReturnedClick, eventTokens[1] ) );
						}
						break;
					
					case EVENT_FEEDBATTLEREPORT:
						StringBuilder sbH = StringUtil.EmptyStringBuilder;
						sbH.Length = 0;
					
						// The battle report data is read from instances.base.<id>.
						string battleReportDescriptorPath = sbH.Append( "instances.base.").Append( eventTokens[ 3 ] ).ToString();
					
						Context battleReportCtx = Context.Root.Get( battleReportDescriptorPath );
						
						if ( battleReportCtx != null )
						{
							string strTitleKey = "[/s.notification_BattleReport_lose_upper]";
							string strMsgKey = "[/s.notification_BattleReport_lose_lower]";
							
							Context ctxH = Context.Root.Get( "dialog.notificationController.feedBuilder" );
							
							ctxH.ClearData( "name" );
							
							string myBaseId = "";
							string outcome = "-1";
							string youName = "";
							string enemyName = "";
							string winnerBaseId = "";
							
							battleReportCtx.TryGetValue( "winnerId", out winnerBaseId );
							battleReportCtx.TryGetValue( "outcome", out outcome );
							battleReportCtx.TryGetValue( "winnerId", out myBaseId );
							
							// After these reads, winnerBaseId holds the winnerId value; each
							// outcome branch may then replace it with loserId, and the final value
							// goes to the feed entry as its last argument.
							winnerBaseId = myBaseId;
							
							// Outcome "0", "1" and "2" select the lose, win and draw templates.
							// Each branch compares the winner with Config.Inst.USER_ID to pick the
							// name field. For example, with outcome "1" and winnerId equal to
							// USER_ID, the name comes from "loser" and winnerBaseId becomes
							// loserId.
							switch ( outcome )
							{
								case "0":
									strTitleKey = "[/s.notification_BattleReport_lose_upper]";
									strMsgKey = "[/s.notification_BattleReport_lose_lower]";
									
									if ( winnerBaseId != Config.Inst.USER_ID )
									{
										battleReportCtx.TryGetValue( "loser", out youName );
										battleReportCtx.TryGetValue( "loserId", out winnerBaseId );
									}
									else
									{
										battleReportCtx.TryGetValue( "winner", out youName );
									}
									
									// Underscores become spaces before display; for example,
									// "Red_Fleet" becomes "Red Fleet".
									youName = youName.Replace('_', ' ');
									ctxH[ "name" ] = youName;
									break;
								
								case "1":
									strTitleKey = "[/s.notification_BattleReport_win_upper]";
									strMsgKey = "[/s.notification_BattleReport_win_lower]";					
				                
									if ( winnerBaseId != Config.Inst.USER_ID )
									{
										battleReportCtx.TryGetValue( "winner", out enemyName );
									}
									else
									{
										battleReportCtx.TryGetValue( "loser", out enemyName );
										battleReportCtx.TryGetValue( "loserId", out winnerBaseId );
									}
									
									enemyName = enemyName.Replace('_', ' ');
									ctxH[ "name" ] = enemyName;
									break;
								
								case "2":
									strTitleKey = "[/s.notification_BattleReport_draw_upper]";
									strMsgKey = "[/s.notification_BattleReport_draw_lower]";
									
									if ( winnerBaseId != Config.Inst.USER_ID )
									{
										battleReportCtx.TryGetValue( "winner", out youName );
									}
									else
									{
										battleReportCtx.TryGetValue( "loser", out youName );
										battleReportCtx.TryGetValue( "loserId", out winnerBaseId );
									}
									
									youName = youName.Replace('_', ' ');
									ctxH[ "name" ] = youName;
									break;
								
								// An unknown outcome is logged, the lose templates set above are
								// kept, and "name" stays cleared, so the feed entry and
								// notification still follow.
								default:
									log.Error(string.Concat("Failed processing battle result [", eventTokens[ 3 ], "] -> invalid outcome: ", outcome));
									break;
							}
							//--
							
							if ( addToFeed == true )
							{
								// The feed text is the title and the message joined by one space,
								// and the click opens the battle log for this report id.
								mFeedManager.AddFeedData( "BattleReport", StringUtil.EmptyStringBuilder.Append( ctxH.Process(strTitleKey) ).Append( " " ).Append( ctxH.Process(strMsgKey) ).ToString(),
									epochTime, Call.Make<string>( OpenBattleLogWithId, eventTokens[ 3 ] ), winnerBaseId );
							}
							
							if ( !hasBeenRead )
							{
								// Every battle report notification uses the same "battleReport"
								// key.
								mHUDNotificationManager.AddNotification( 
					                "BattleReport", "battleReport", 
										ctxH.Process(strTitleKey), ctxH.Process(strMsgKey),
										true, false, true, false, _time, "Base,Planet,Sector", 20, Call.Make<string>( OpenBattleLogWithId, eventTokens[ 3 ] ) );
							}
						}
						break;
					
						case EVENT_RELOCATE_NOTIFICATION:
							Context ctxY = Context.Root.Get( "dialog.notificationController.feedBuilder" );
								
							ctxY.ClearData( "name" );
							// The relocation name is taken straight from eventTokens[3] and is not
							// looked up in descriptor data.
							ctxY[ "name" ] = eventTokens[3];

							//Feed
							if ( addToFeed == true )
							{
								mFeedManager.AddFeedData( "Base", ctxY.Process("[/s.feed_RelocateSuccessful]"), epochTime, Call.Make( OnRelocateNoteClick ), string.Empty );
							} // if add to feed
							
							//Notification
							if ( !hasBeenRead )
							{
								mHUDNotificationManager.AddNotification(  
									"Base", "relocate", 
										Context.Root.Process("[/s.notification_Relocate_upper]"), ctxY.Process("[/s.notification_Relocate_lower]"), 
											true, false, true, true, _time, "Base,Planet,Sector", 20, Call.Make( OnRelocateNoteClick ) );
							}
							break;
				
						// The alliance cases read the tag and name from persistTokens[3] and [4],
						// not from eventTokens, and each clears both keys first.
						case EVENT_ALLIANCE_CREATED:
							Context ctxCreate = Context.Root.Get( "dialog.notificationController.feedBuilder" );
							ctxCreate.ClearData("name");
							ctxCreate.ClearData("tag");
							
							ctxCreate["tag"] = persistTokens[3];
							ctxCreate["name"] = persistTokens[4];
							
							if (addToFeed)
							{
								// Uses the four-argument AddFeedData, unlike the kicked and left
								// cases, which pass string.Empty as a fifth argument.
								mFeedManager.AddFeedData("Alliance", ctxCreate.Process("[/s.feed_alliance_PlayerCreatedAlliance]"), epochTime, null);
							}
							
							if (!hasBeenRead)
							{
								// Only the created case resolves its upper line against ctxCreate;
								// the join, kick and leave cases use Context.Root.
								mHUDNotificationManager.AddNotification("Alliance", "allicreate", 
									ctxCreate.Process("[/s.notification_alliance_CreateAlliance_upper]"), ctxCreate.Process("[/s.notification_alliance_Name_lower]"),
									true, true, true, true, _time, "Base,Planet,Sector", 2, Call.Make<string>(OnAllianceNotificationClick, "overview"));
							}
							break;
						case "j":
							Context ctxJoin = Context.Root.Get( "dialog.notificationController.feedBuilder" );
							ctxJoin.ClearData("name");
							ctxJoin.ClearData("tag");
							
							ctxJoin["tag"] = persistTokens[3];
							ctxJoin["name"] = persistTokens[4];
							
							if (addToFeed)
							{
								mFeedManager.AddFeedData("Alliance", ctxJoin.Process("[/s.feed_alliance_PlayerJoinedAlliance]"), epochTime, null);
							}
							
							if (!hasBeenRead)
							{
								mHUDNotificationManager.AddNotification("Alliance", "allijoin", 
									Context.Root.Process("[/s.notification_alliance_JoinedAlliance_upper]"), ctxJoin.Process("[/s.notification_alliance_Name_lower]"),
									true, true, true, true, _time, "Base,Planet,Sector", 2, Call.Make<string>(OnAllianceNotificationClick, "overview"));
							}
							break;
						case EVENT_ALLIANCE_KICKED:
							Context ctxKicked = Context.Root.Get( "dialog.notificationController.feedBuilder" );
							ctxKicked.ClearData("name");
							ctxKicked.ClearData("tag");
							
							ctxKicked["tag"] = persistTokens[3];
							ctxKicked["name"] = persistTokens[4];
							
							if (addToFeed)
							{
								mFeedManager.AddFeedData("Alliance", ctxKicked.Process("[/s.feed_alliance_PlayerKickedAlliance]"), epochTime, null, string.Empty);
							}
							
							if (!hasBeenRead)
							{
								// The kicked and left notifications have no click callback, while
								// the created and joined ones open the alliance overview.
								mHUDNotificationManager.AddNotification("Alliance", "allikicked", 
									Context.Root.Process("[/s.notification_alliance_KickedFromAlliance_upper]"), ctxKicked.Process("[/s.notification_alliance_Name_lower]"),
									true, true, true, true, _time, "Base,Planet,Sector", 2, null);
							}
							break;
						case EVENT_ALLIANCE_LEFT:
							Context ctxLeft = Context.Root.Get( "dialog.notificationController.feedBuilder" );
							ctxLeft.ClearData("name");
							ctxLeft.ClearData("tag");
							
							ctxLeft["tag"] = persistTokens[3];
							ctxLeft["name"] = persistTokens[4];
							
							if (addToFeed)
							{
								mFeedManager.AddFeedData("Alliance", ctxLeft.Process("[/s.feed_alliance_PlayerLeftAlliance]"), epochTime, null, string.Empty);
							}
							
							if (!hasBeenRead)
							{
								mHUDNotificationManager.AddNotification("Alliance", "allileft", 
									Context.Root.Process("[/s.notification_alliance_LeftAlliance_upper]"), ctxLeft.Process("[/s.notification_alliance_Name_lower]"),
									true, true, true, true, _time, "Base,Planet,Sector", 2, null);
							}
							break;
						// Only the "hl" subtype fills path, callback and message; any other
						// subtype still raises a notification, with empty text and a null
						// callback.
						case EVENT_FWR_PRIZE_COLLECTED:
							string path = string.Empty;
							Call cb = null;
							string notificationMessage = string.Empty;
							
							if (eventTokens[3] == "hl")
							{
								// Unlike the other cases, this path starts with "/", for example
								// "/objects.17" for token "17".
								path = StringUtil.EmptyStringBuilder.Append("/objects.").Append(eventTokens[4]).ToString();
								cb = Call.Make(OnConstructionCompleteClick);
								notificationMessage = Context.Root.Process("[/s.dialog_firstweekrewards_shipawarded_visual_title_value]");
							}
							
							if (!hasBeenRead)
							{
								// This overload adds a custom item prefab and the descriptor path
								// after the callback.
								mHUDNotificationManager.AddNotification("Reward", "FWRReward_" + eventTokens[4], 
									notificationMessage, string.Empty,
									true, false, true, false, _time, "Base", 2, cb, "UIAssets/Prefabs/UI/HUD/NotificationItemFWR.prefab", path);
							}
							
							if (addToFeed)
							{
								Context ctxFWRUCAPlayedFeed = null;
								
								ctxFWRUCAPlayedFeed = Context.Root.Get(path);
								
								string nameStr;
								
								// A feed entry is written only when the path resolves to a context
								// that has a "name" value.
								if (ctxFWRUCAPlayedFeed != null && ctxFWRUCAPlayedFeed.TryGetValue("name", out nameStr))
								{
									// The stored name is itself a template, so it is resolved
									// against the same descriptor context.
									nameStr = ctxFWRUCAPlayedFeed.Process(nameStr);
									
									// The feed text takes the form "message: name".
									mFeedManager.AddFeedData("FirstWeekRetention", StringUtil.EmptyStringBuilder.Append(notificationMessage).Append(": ").Append(nameStr).ToString(), epochTime, cb, path);
								}
							}
							break;
                    }
				}
		}
		
		
		// Open Battle Log from Feed and Notification Clicks
		private void OpenBattleLogWithId( string id )
		{
			// This only sends the request; the battle log details arrive through BaseComms' own
			// response handling.
			BaseComms.RequestBattleLogDetails( id );
		}

		private void OnBattleNotificationDismiss()
		{
			// The handler unsubscribes itself and drops the reference, so it runs once per
			// notification.
			mBaseBattleHudNotification.OnClose -= OnBattleNotificationDismiss;
			mBaseBattleHudNotification = null;
		}

		//Call back for yes/no confirmation when cancelling a job
		private void OnCancelConfirmation( GameObject obj, ModuleController moduleController )
		{
			// canceled is true only when the clicked button is named "yes"; any other button
			// leaves the job running.
			var canceled = false;
			if (obj.name == "yes")
			{
				BaseComms.CancelProcess( moduleController.Id, moduleController.GetCurrentStateTag() );
				canceled = true;
			}

			// The open Hull Selector is told about the outcome only when the module's current
			// state tag is "conship". The tag is read after CancelProcess was sent.
			var baseHullSelectorDialogPackage = UIManager.Inst.GetDialogPackageWithTag("Hull Selector");
			if (baseHullSelectorDialogPackage != null
				&& baseHullSelectorDialogPackage.IsOpen
				&& moduleController.GetCurrentStateTag() == "conship")
			{
				// The cast throws if the dialog is not a HullSelectorController; the null check
				// covers only a missing dialog.
				var baseHullSelectorController = (HullSelectorController)baseHullSelectorDialogPackage.Dialog;
				if (baseHullSelectorController != null)
				{
					baseHullSelectorController.CancelShipRefit(canceled);
				}
			}
		}

		/// <summary>
		/// Requests the framework player settings.
		/// </summary>
		private void SendFrameworkPlayerSettingsRequest()
		{
			log.Info("Requesting framework player settings");
			
			// The response arrives at OnFrameworkPlayerSettings.
			mFrameworkComms.GetSettings(Call<FrameworkResponse>.Make(OnFrameworkPlayerSettings));
		}
		
		/// <summary>
		/// Handler for framework player settings response.
		/// </summary>
		/// <param name="resp">The framework response containing the settings.</param>
		private void OnFrameworkPlayerSettings(FrameworkResponse resp)
		{
			log.Info("Received player settings response. Success: ", resp.Successful, ", Data: ", resp.Data);
			// Settings are parsed only from a successful, non-empty response; otherwise they
			// become null, so readers of FrameworkPlayerSettings must handle null.
			if (resp.Successful && !string.IsNullOrEmpty(resp.Data) )
			{
				mFrameworkPlayerSettings = FrameworkPlayerSettingsDescr.CreateFromJSON(resp.Data);
			}
			else
			{
				mFrameworkPlayerSettings = null;
				
				log.Remote("ERROR.OnFrameworkPlayerSettings", "Failed receiving player settings.  Success: ", resp.Successful, "  Data: ", resp.Data);
			}
		}
		
		/// <summary>
		/// Saves the framework player settings to the framework.
		/// </summary>
		public void SaveFrameworkPlayerSettings()
		{
			// Nothing is sent until settings have been loaded and the framework connection exists.
			if (mFrameworkPlayerSettings == null ||
			    FrameworkComms == null )
			{
				return;
			}
			
			var jsonString = mFrameworkPlayerSettings.ToJSONString();
			
			log.Info("Saving framework player settings: ", jsonString);
			
			FrameworkComms.SetSettings(jsonString, Call<FrameworkResponse>.Make(OnFrameworkPlayerSettingsSaved));
		}
		
		/// <summary>
		/// Handler for framework player settings saved response.
		/// </summary>
		/// <param name="resp">The framework response containing the settings.</param>
		private void OnFrameworkPlayerSettingsSaved(FrameworkResponse resp)
		{
			log.Info("Player setting save response. Success: ", resp.Successful, ", Data: ", resp.Data);
			
			// After a failed save, the settings are fetched again so the local copy is replaced by
			// the server's, or set to null.
			if (! resp.Successful )
			{
				// Possible malformed data, if failed request data to fix it
				SendFrameworkPlayerSettingsRequest();
			}
		}
		
		public void RemoveMissionsFromNotifications()
		{
			// Each mission item is walked from last to first, marked read and closed, and only
			// then is the list cleared.
			for(int i = mMissionItems.Count - 1; 0 <= i; --i)
			{
				mMissionItems[i].HasBeenRead = true;
				mHUDNotificationManager.CloseItem(mMissionItems[i]);
			}

			mMissionItems.Clear();
        }

        public void UpdateNotifications()
        {
            mHUDNotificationManager.DisplayAppropriateNotifications();
        }

		private void OnNewBaseObject(BaseObjectController controller)
		{
			// Dispatches on the controller's runtime type; any controller that is none of these
			// three types is ignored.
			if (controller is DestroyCargoEventController)
			{
				RegisterToEventController((DestroyCargoEventController)controller);
			} 
			else if (controller is BasePlayerInfoController)
			{
				RegisterToPlayerInfoController((BasePlayerInfoController)controller);
			}
			else if (controller is RateGameController)
			{
				RegisterToRateGameController((RateGameController)controller);
			}
		}
		
	}
}
