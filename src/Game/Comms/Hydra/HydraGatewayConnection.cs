/*
 * Routes chat and alliance traffic through GameServiceProvider. It listens to the provider's hydra
 * messages, strips one of three known prefixes and hands the remainder to the matching
 * IHydraMessenger dispatch method. Outbound, chat commands go out as base messages and
 * alliance-manager commands as hydra messages tagged with the alliance_manager task type. Dispose,
 * also reached through Disconnect, unhooks from the provider; after that, incoming messages are
 * ignored and sends are dropped with a warning.
 */
using System;

using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Game.Comms.Hydra
{
    public sealed class HydraGatewayConnection : Disposable
    {
        private const string CHAT_PREFIX = "chat client ";
        private const string BPROXY_PREFIX = "bproxy client ";
        private const string ALLIANCE_PREFIX = "alli client ";

        private const string HYDRA_TASK_TYPE_ALLIANCE_MANAGER = "alliance_manager";

        private readonly static Logger log = Log.GetLoggerForClass(typeof(HydraGatewayConnection));

        private GameServiceProvider mGatewayProvider;

        private IHydraMessenger mMsg;

        public HydraGatewayConnection(GameServiceProvider gatewayComms, IHydraMessenger messenger)
        {
            mGatewayProvider = gatewayComms;
            mMsg = messenger;
            mGatewayProvider.OnHydraMessage += OnHydraResponse;
        }

        public override void Dispose()
        {
            if (mGatewayProvider != null)
            {
                mGatewayProvider.OnHydraMessage -= OnHydraResponse;
            }
            mGatewayProvider = null;
            mMsg = null;
            base.Dispose();
        }

        public void Disconnect()
        {
            Dispose();
        }

        /// <summary>
        /// None of the three prefixes begins another, so at most one branch matches; for example
        /// "alli client x y" dispatches "x y". Exceptions from a dispatch are caught and logged
        /// remotely, so they do not escape into the provider's event raise.
        /// </summary>
        private void OnHydraResponse(string str)
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                // Handle message types
                if (str.StartsWith(CHAT_PREFIX))
                {
                    mMsg.DispatchChat(str.Substring(CHAT_PREFIX.Length));
                }
                else if (str.StartsWith(BPROXY_PREFIX))
                {
                    mMsg.DispatchBProxy(str.Substring(BPROXY_PREFIX.Length));
                }
                else if (str.StartsWith(ALLIANCE_PREFIX))
                {
                    mMsg.DispatchAlliance(str.Substring(ALLIANCE_PREFIX.Length));
                }
                else
                {
                    log.Error("Invalid hydra message: ", str);
                }
            }
            catch (Exception e)
            {
                log.Remote("CRITICAL.Game.DispatchHydra", "Failed processing hydra message: ", str, " Error: ", e);
            }
        }

        public void SendChatCommand(string command)
        {
            if (IsDisposed)
            {
                log.Warn("Comms have been disposed");
                return;
            }

            // Chat goes through SendBaseMessage, not the hydra channel used below for
            // alliance-manager commands.
            String str = StringUtil.EmptyStringBuilder.Append("chat base ").Append(command).ToString();

            log.Info("Chat: out [", str, "]");
            mGatewayProvider.SendBaseMessage(str);
        }

        public void SendAllianceManagerCommand(string command)
        {
            if (IsDisposed)
            {
                log.Warn("Comms have been disposed");
                return;
            }
            String str = StringUtil.EmptyStringBuilder.Append("alli mngr ").Append(command).ToString();

            log.Info("Alliance Manager: out [", str, "]");
            mGatewayProvider.SendHydraMessage(HYDRA_TASK_TYPE_ALLIANCE_MANAGER, str);
        }
    }
}
