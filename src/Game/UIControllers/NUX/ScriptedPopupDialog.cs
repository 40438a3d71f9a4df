/*
 * Builds a popup from string values found at a context path. The required keys are title, desc,
 * buttons and scriptId, and defaultBtn is optional. The buttons string is comma-separated, and
 * each entry is colon-separated as text:name[:type[:action]]. Each button gets a unique internal
 * object name. Once loaded, the button's object is given its entry name as a script id. If an
 * entry name equals defaultBtn, the popup becomes dismissable and that button becomes the default
 * action. Pressing back then sends OnScriptClick to the button before the base handling.
 */
using Game.UIControllers.Common;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Script;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Game.UIControllers.NUX
{
		public sealed class ScriptedPopupDialog : GenericPopupDialogController
		{
				private static Logger log = Log.GetLoggerForClass (typeof(ScriptedPopupDialog));
				
				[SerializeField]
				private ContextPathComponent Path;
				
				[SerializeField]
				private ScriptIDRoot ScriptId;

				public override bool CanPauseTutorial { get { return false; } }

				#region DialogController implementations

				public override void InitScriptDialog ()
				{
						base.InitScriptDialog ();
						Context currentContext = Context.Root.Get (Path.FullContextPath);
						string title;
						string desc;
						string buttons;
						string scriptId;
						// If any required key is missing or empty, the error is logged as fatal
						// and the dialog keeps only the base initialisation, with no buttons.
						if (!SafeGetContext (currentContext, "title", out title) ||
								!SafeGetContext (currentContext, "desc", out desc) ||
								!SafeGetContext (currentContext, "buttons", out buttons) ||
								!SafeGetContext (currentContext, "scriptId", out scriptId)) {
								return;
						}

						// The popup stays non-dismissable unless some button matches defaultBtn.
						IsDismissable = false;
						string defaultBtn;
						if (!SafeGetContext (currentContext, "defaultBtn", out defaultBtn))
						{
							defaultBtn = null;
						}
						
						ScriptId.RootName = scriptId;
						
						// Example: "OK:ok,Later:later:GenBlue:skip" gives two entries. The second
						// has text "Later", name "later", type GenBlue and action "skip".
						string[] btnArray = buttons.Split (',');
						int count = btnArray.Length;
						Init (title, desc, Lib.Core.Process.Call<GameObject>.Make (OnScriptedPopupButtonClick), count, string.Empty, false);
						for (int i = 0; i < count; ++i) {
								string[] token = btnArray [i].Split (':');
								string text;
								string btnName;
								string action = string.Empty;
								ButtonType btnType = ButtonType.GenBlue;
								// An entry with no colon uses the same string as both label and
								// name, keeping the GenBlue default and an empty action.
								if (token.Length < 2) {
										text = btnName = token [0];
								} else {
										text = token [0];
										btnName = token [1];
										if (token.Length > 2) 
										{
												// Enum.Parse throws ArgumentException for a name
												// that is not a ButtonType member.
												btnType = (ButtonType)System.Enum.Parse (typeof (ButtonType), token [2]);
										}
										if (token.Length > 3)
										{
											action = token[3];
										}
								}
								
								// Button's actual name, which should be unique per button.
								string internalName = StringUtil.EmptyStringBuilder.Append (i.ToString("00")).Append ('_').Append (btnName).ToString ();
								
								// Matching uses the entry name, not the internal name. If several
								// entries match, the last one becomes DefaultAction.
								if (defaultBtn == btnName)
								{
									IsDismissable = true;
									DefaultAction = internalName;
								}
								
								AddButton (btnType, text, action, internalName, 
									Call<SimpleButton>.Make<string, string>(
										OnScriptedButtonLoaded, internalName, btnName));
						}
				}
				
				private void OnScriptedButtonLoaded(SimpleButton btn, string internalName, string scriptId)
				{
					btn.gameObject.name = internalName;
					// The script id set here is the entry name passed in as btnName, not the
					// popup's scriptId.
					btn.Button.gameObject.SetScriptId(scriptId);
				}
				private void OnScriptedPopupButtonClick (GameObject obj)
				{
						log.Info ("Scripted popup button clicked: ", obj == null ? "null" : obj.name);
				}

				private bool SafeGetContext (Context currentContext, string key, out string result)
				{
						// An empty value counts as missing. The result is set to null and false is
						// returned.
						if (!currentContext.TryGetValue (key, out result) || string.IsNullOrEmpty (result)) {
								result = null;
								log.Fatal ("Failed to find context: ", key);
								return false;
						}
						return true;
				}

				protected override void TriggerBackButtonDefaultAction (GameObject obj)
				{
					// Script is handling the dismiss action
					obj.SendMessage("OnScriptClick", SendMessageOptions.DontRequireReceiver);
					base.TriggerBackButtonDefaultAction (obj);
				}

				#endregion
		}
}
