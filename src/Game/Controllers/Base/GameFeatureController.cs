/*
 * Reads feature flags stored as integers in this controller's current context and reacts when a
 * new flag value arrives. IsEnabled treats a flag as on only when it is present and positive,
 * while GetState and GetVersion return the raw integer, with 0 when it is absent.
 * OnBasePropertySet runs the base handling first and then acts on known flags. Setting relocation,
 * events or alliances to 0 closes or hides the matching UI. Any change to loot refreshes the
 * store's blueprints, and the discount flag is passed on to the game.
 */
#region

using Game.Entity;
using Game.UIControllers.ContextMenu;
using Game.UIControllers.StoreDialog;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Event;
using Lib.Engine.GameData;

#endregion

namespace Game.Controllers.Base
{
    public class GameFeatureController : BaseObjectController
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof (GameFeatureController));

        public const string FLAG_RELOCATE = "relocation";
        public const string FLAG_EVENTS = "events";
        public const string FLAG_ALLIANCES = "alliances";
        public const string FLAG_LOOT = "loot";
        public const string FLAG_TECH = "tech";
        public const string FLAG_COST_AMOUNT_DISCOUNT = "cost_discount";

        /// <summary>
        /// A missing flag and a flag set to zero or below both read as disabled. For example, 2
        /// gives true, while 0 or -1 gives false.
        /// </summary>
        public bool IsEnabled(string featureFlag)
        {
            int value;
            return CurrentContext.TryGetValue(featureFlag, out value) && (value > 0);
        }

        /// <summary>
        /// Returns 0 when the flag is missing, so a caller cannot tell an absent flag from one
        /// explicitly set to 0.
        /// </summary>
        public int GetState(string featureFlag)
        {
            int value;
            return CurrentContext.TryGetValue(featureFlag, out value) ? value : 0;
        }

        /// <summary>
        /// Returns the same number as GetState; there is no separate version field.
        /// </summary>
        public int GetVersion(string featureFlag)
        {
            return GetState(featureFlag);
        }

        /// <summary>
        /// The flag cases below unbox value straight to int, so these flags must arrive as boxed
        /// ints. Names that match no case are left to the base handling only.
        /// </summary>
        public override void OnBasePropertySet(string name, object value)
        {
            base.OnBasePropertySet(name, value);

            switch (name)
            {
                case FLAG_RELOCATE:
                {
                    // Only a value of 0 does anything here; switching relocation on again needs no
                    // action in this handler.
                    if ((int) value == 0)
                    {
                        Singleton<UIManager>.Inst.CloseDialogWithTag("Relocation");
                        Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationFriends");
                        Singleton<UIManager>.Inst.CloseDialogWithTag("RelocationBlocker");
                    }
                    break;
                }

                case FLAG_EVENTS:
                {
                    if ((int) value == 0)
                    {
                        // The store dialog may not be open, so each step from the package to its
                        // controller is null-checked before events are hidden.
                        DialogPackage storeDialogPackage = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Store");

                        if (storeDialogPackage != null && storeDialogPackage.Dialog != null)
                        {
                            var storeDialog = storeDialogPackage.Dialog.GetComponent<StoreDialogController>();
                            if (storeDialog != null)
                            {
                                storeDialog.HideEvents();
                            }
                        }
                    }
                    break;
                }

                case FLAG_ALLIANCES:
                {
                    if ((int) value == 0)
                    {
                        // Turning alliances off closes the alliance dialog and hides alliance UI
                        // in chat, the leaderboard and the context menu. Each part is skipped if
                        // it is not present.
                        Singleton<UIManager>.Inst.CloseDialogWithTag("Alliance");

                        ChatUIController chatController = Singleton<RootView>.Inst.ChatController;
                        if (chatController != null)
                        {
                            chatController.HideAlliances();
                        }

                        DialogPackage leaderboardDialogPackage =
                            Singleton<UIManager>.Inst.GetDialogPackageWithTag("Leaderboard");

                        if (leaderboardDialogPackage != null && leaderboardDialogPackage.Dialog != null)
                        {
                            LeaderboardController leaderboardController =
                                leaderboardDialogPackage.Dialog.GetComponent<LeaderboardController>();
                            if (leaderboardController != null)
                            {
                                leaderboardController.HideAlliances();
                            }
                        }

                        ContextMenuController cmController = Singleton<RootView>.Inst.ContextMenu;
                        if (cmController != null)
                        {
                            cmController.HideAlliances();
                        }
                    }
                    break;
                }

                case FLAG_LOOT:
                {
                    // Unlike the other flags, loot refreshes the open store's blueprints for any
                    // value, not just 0.
                    DialogPackage storeDialogPackage = Singleton<UIManager>.Inst.GetDialogPackageWithTag("Store");

                    if (storeDialogPackage != null && storeDialogPackage.Dialog != null)
                    {
                        var storeDialog = storeDialogPackage.Dialog.GetComponent<StoreDialogController>();
                        if (storeDialog != null)
                        {
                            storeDialog.RefreshBlueprints();
                        }
                    }
                }
                    break;

                // The tech flag is recognised but needs no reaction here.
                case FLAG_TECH:
                    break;

                case FLAG_COST_AMOUNT_DISCOUNT:
                {
                    log.Info("Updating cost discount enabled: ", value);

                    // Any non-zero value, including a negative one, turns the discount on.
                    Game.Inst.SetCostDiscountEnabled((int)value != 0);
                }
                    break;
            }
        }
    }
}
