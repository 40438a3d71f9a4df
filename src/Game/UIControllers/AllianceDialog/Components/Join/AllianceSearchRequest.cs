/*
 * Holds one alliance search: its key, the command string to send and the callback for its
 * response. Send passes Command to BaseComms.SendAllianceCommand. ClearCallback sets Callback to
 * null, leaving the request with no callback.
 */
namespace Game.UIControllers.AllianceDialog.Components.Join {
   using global::Game.Entity;
   using Lib.Core;
   using Lib.Core.Logging;
   using Lib.Core.Process;
   using Lib.Core.Utils;

   using Call = global::Lib.Core.Process.Call<global::Game.UIControllers.AllianceDialog.Components.Join.AllianceSearchResponse>;
   using Delegate = global::Lib.Core.Process.Delegate<global::Game.UIControllers.AllianceDialog.Components.Join.AllianceSearchResponse>;

   public class AllianceSearchRequest : TaldevexObject {
      static Logger log = Log.GetLoggerForClass(typeof(AllianceSearchRequest));

      public AllianceSearchRequest(string searchKey, string command, Call callback) {
         SearchKey = searchKey;
         Command = command;
         Callback = callback;
      }

      public string SearchKey {
         get;
         private set;
      }

      public string Command {
         get;
         private set;
      }

      public Call Callback {
         get;
         private set;
      }

      public void Send() {
         RootView.Inst.BaseComms.SendAllianceCommand(Command);
      }

      /// <summary>
      /// Only Callback changes after construction; the key and command keep their constructor
      /// values.
      /// </summary>
      public void ClearCallback() {
         Callback = null;
      }
   }
}
