using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Lib.Engine.Entity;
using Lib.Engine.Entity.UI;
using Lib.Engine.Entity.UI.UIManagement;
using Lib.Engine.Script;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Game.Utils;
using Game.UIControllers.Common;
using Game.UIControllers.FleetManagerDialogV2.Components;
using ClientSettingS = Lib.Engine.ClientSettings;
using GameDataS = Lib.Engine.GameData;


/// <summary>
/// Generic Popup DialogController that can create a popup dialog anywhere, as well as handling context items
/// Use this as a replacement for future customized popups instead of creating a whole new Controller for 
/// each instance.  Extensibility is set here as well for short use cases (such as a custom button for only 
/// one instance of a popup.
/// </summary>
public class GenericPopupDialogController : DialogController
{
	/// <summary>
	/// Fields for AddButton(ButtonSetup): a null label becomes "[/s.close:U]", a null contextpath
	/// becomes empty, and a null id becomes the label in lower case.
	/// </summary>
	public struct ButtonSetup
	{
		public ButtonType buttonType;
		public string label;
		public string contextpath;
		public string id;
		
		public bool isBackButtonDefault;
	}

	public const string ID_OK = "ok";
	public const string ID_CANCEL = "cancel";
	public const string ID_SPEEDUP = "speedup";
	public const string ID_YES = "yes";
	public const string ID_NO = "no";
	public const string ID_RATE_NOW = "ratenow";
	public const string ID_REMIND_LATER = "remindlater";
	public const string ID_NO_THANKS = "nothanks";

	public const string LABEL_OK = "[/s.ok:U]";
	public const string LABEL_CANCEL = "[/s.contextbutton_cancel:U]";
    public const string LABEL_SPEEDUP = "[/s.speedup:U]";
	public const string LABEL_YES = "[/s.yes:U]";
	public const string LABEL_NO = "[/s.no:U]";
	public const string LABEL_RATE_NOW = "[/s.rate_now:U]";
	public const string LABEL_REMIND_LATER = "[/s.remind_later:U]";
	public const string LABEL_NO_THANKS = "[/s.no_thanks:U]";

	public enum ButtonType
	{
		Blue = 0, GenBlue = 1, Instant = 2, Gold = 3, Red = 4,
	}

	/// <summary>
	/// Parallel to mContextButtonKeys: entry i here is the context key and entry i there is its
	/// label, so both arrays must change together. Only these five buttons can be switched on from
	/// context.
	/// </summary>
	private static readonly string[] 	mContextButtonTypes = {"ok", "cancel", "speedup", "yes", "no"};
	private static readonly string[] 	mContextButtonKeys = {LABEL_OK, LABEL_CANCEL, LABEL_SPEEDUP, LABEL_YES, LABEL_NO};

	public GameObject 					ButtonContainer;

	public UILabel 						HeaderLabel;
	public ContextLabelComponent 		ContentLabel;

	public virtual bool 				CanPauseTutorial { get { return true; } }

	private bool 						mPausedTutorial;
	private UITable 					mButtonTable;
	private UIAnchor 					mButtonAnchor;
	private UIStretch 					mButtonStretch;

	private int 						mNumButtons;
	private int 						mCurrentNumButtons;

	private SimpleButton[] 				mButtons;

	private Call<GameObject> 			mCallback;

	/// <summary>
	/// The default action.  When the player clicks the back button, what do we do?  Well, unless this field is populated
	/// we just call the dialog to close.  This can be used to perform the click action rather than just close the dialog.
	/// </summary>
	/// <value>The default action.</value>
	public string DefaultAction
	{
		get { return mDefaultAction; }
		set { mDefaultAction = value; }
	}

	private bool 						mCanClose = true;
	private bool 						mForceInteractableInTutorial;
	private string 						mDefaultAction = string.Empty;

	private bool 						mUpdateTable;

	/// <summary>
	/// Can this popup controller close when a button is pushed?
	/// </summary>
	/// <value><c>true</c> if this instance can close; otherwise, <c>false</c>.</value>
	public bool CanCloseOnButtonInput { get { return mCanClose; } set { mCanClose = value; } }

    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GenericPopupDialogController));

	protected override void Awake()
	{
		if(GetComponent<UIWidget>() != null)
		{
			// Hidden until the buttons are laid out; UpdatePositionAndDisplay sets alpha back to
			// 1.
			GetComponent<UIWidget>().alpha = 0f;
		}
		else
		{
			GetComponent<UIPanel>().alpha = 0f;
		}

		// mPausedTutorial keeps this to one pause, and OnDestroy unpauses only if the pause
		// happened here.
		if(CanPauseTutorial && !mPausedTutorial)
		{
			Lib.Core.Utils.Singleton<Lib.Engine.Script.ScriptManager>.Inst.Pause();
			mPausedTutorial = true;
		}
		base.Awake();

		this.enabled = false; //wait until the buttons are added to toggle this to true to save some calculation cycles.
	}

	public void TestDialog()
	{
		Init("[/s.dialog_atkv_title]", "[/s.dialog_atkv_message]", Call<GameObject>.Make(TestClick), 1, string.Empty, false);
		AddButton(ButtonType.GenBlue, "YES", string.Empty, ID_YES);
		AddButton(ButtonType.GenBlue, "NO", string.Empty, ID_NO);
	}

	private void TestClick(GameObject go)
	{
		Debug.Log("test callback success.");
	}

	public override void BackButtonClose()
	{
		if(!IsDismissable)
		{
			return;
		}

		// Buttons are matched by GameObject name, which OnButtonLoaded sets to the button id. If
		// no name matches DefaultAction, the dialog just closes.
		if(mButtons.Length > 0)
		{
			if(string.IsNullOrEmpty(mDefaultAction))
			{
				Close();
			}
			else
			{
				for(int i = 0; i < mButtons.Length; i++)
				{
					if(mButtons[i].Button.name == mDefaultAction)
					{
						TriggerBackButtonDefaultAction(mButtons[i].Button.gameObject);
						return;
					}
				}
				Close();
			}
		}
		else
		{
			//not recommended to have a generic popup with no buttons,
			//however if for whatever reason one exists then reroute the
			//controller back to the quit game popup.
			Singleton<RootView>.Inst.SpawnQuitGamePopup();
		}

	}

	protected override void OnDestroy()
	{
		if(mButtons != null)
		{
			for(int i = 0; i < mButtons.Length; i++)
			{
				// Slots stay null until their button has loaded, and buttons may already be
				// destroyed, so each link is checked before unsubscribing.
				if(mButtons[i] != null && mButtons[i].Button != null && mButtons[i].Button.gameObject != null)
				{
					UIEventListener.Get(mButtons[i].Button.gameObject).onClick -= this.CloseDialogCallback;
				}
			}
		}

		if(CanPauseTutorial && mPausedTutorial)
		{
			Singleton<ScriptManager>.Inst.UnPause();
			mPausedTutorial = false;
		}

		mButtons = null;

		base.OnDestroy();
	}

	private void CloseDialogCallback(GameObject obj)
	{
		// The callback runs before Close and gets the clicked button's GameObject, whose name is
		// the button id.
		if(mCallback != null)
		{
			mCallback.Process(obj);
		}

		if(CanCloseOnButtonInput)
		{
			Close();
		}
	}

	protected virtual void TriggerBackButtonDefaultAction(GameObject obj)
	{
		CloseDialogCallback(obj);
	}

	void Update()
	{
		if(mUpdateTable)
		{
			UpdateTable();
		}
	}

	private void UpdateTable()
	{
		// Lays out once after the last button arrives, then disables the component so Update stops
		// running.
		mUpdateTable = false;
		mButtonTable.UpdateNow();
		UpdatePositionAndDisplay();
		this.enabled = false;
	}

	private void UpdatePositionAndDisplay()
	{
		mButtonStretch.enabled = true;
		mButtonStretch.UpdateNow();
		mButtonAnchor.enabled = true;
		mButtonAnchor.UpdateNow();

		if(GetComponent<UIWidget>() != null)
		{
			GetComponent<UIWidget>().alpha = 1f;
		}
		else
		{
			GetComponent<UIPanel>().alpha = 1f;
		}

		// This runs after every button is a child, so the recursive tag reaches the buttons as
		// well.
		if(mForceInteractableInTutorial)
		{
			gameObject.SetTagRecursive("IgnoreTutorialLock");
		}
	}

	protected virtual void InitPopup()
	{
		// Inactive children are searched too. ButtonContainer must hold at least one UITable,
		// UIAnchor and UIStretch, or the [0] index throws.
		mButtonTable = ButtonContainer.GetComponentsInChildren<UITable>(true)[0];
		mButtonAnchor = ButtonContainer.GetComponentsInChildren<UIAnchor>(true)[0];
		mButtonStretch = ButtonContainer.GetComponentsInChildren<UIStretch>(true)[0];
	}

	/// <summary>
	/// Init the specified contextStr, callback and path.
	/// Contextstr is the context path that leads to all button names/callbacks
	/// all labels for the base popup should be listed in the contextstr parent along with
	/// "title" and "message"
	/// </summary>
	/// <param name="contextStr">Context string.</param>
	/// <param name="callback">Callback.</param>
	/// <param name="path">Path.</param>
	public virtual void Init(string contextStr, Call<GameObject> callback, string path)
	{
		if(!string.IsNullOrEmpty(path))
		{
			gameObject.SetContext(path);
		}

		Init(contextStr, callback);
	}

	/// <summary>
	/// Init the specified contextStr and callback.
	/// Use a context path to have the dialog perform all required updates.  For buttons use the below list for
	/// context paths.  The value of each of them must be 1 for the button to register, so:
	/// "ok" : 1
	/// "cancel" : 1
	/// etc.
	/// 
	/// "title" should be the title of the popup
	/// "message" is the body of text
	/// </summary>
	/// <param name="contextStr">Context string.</param>
	/// <param name="callback">Callback.</param>
	public virtual void Init(string contextStr, Call<GameObject> callback)
	{
		InitPopup();

		Context context = Context.Root.Get(contextStr);

		if(context == null)
		{
			log.Fatal("Dialog Context Not Found : ", contextStr);
		}

		mCallback = callback;

		string title = null;
		context.TryGetValue("title", out title);
		string message = null;
		context.TryGetValue("message", out message);

		HeaderLabel.text = context.Process(title);
		ContentLabel.SetText(message);

		List<string> buttonStrings = new List<string>();
		List<string> buttonNames = new List<string>();

		for(int i = 0; i < mContextButtonTypes.Length; i++)
		{
			int b = 0;
			// A key adds a button only when it is present with the value 1. Buttons follow the
			// order of mContextButtonTypes, not the order in the context.
			if(context.TryGetValue(mContextButtonTypes[i], out b))
			{
				if(b == 1)
				{
					buttonNames.Add(mContextButtonTypes[i]);
					buttonStrings.Add(mContextButtonKeys[i]);
				}
			}
		}

		mCurrentNumButtons = 0;
		// Set before any AddButton call so OnButtonLoaded can tell when the last button has
		// arrived.
		mNumButtons = buttonNames.Count;

		mButtons = new SimpleButton[mNumButtons];

		for(int i = 0; i < buttonNames.Count; i++)
		{
			// Speedup uses the Instant style; every other context button is GenBlue.
			if(buttonNames[i] == ID_SPEEDUP)
			{
				AddButton(ButtonType.Instant, Context.Root.Process(buttonStrings[i]), string.Empty, buttonNames[i]);
			}
			else
			{
				AddButton(ButtonType.GenBlue, Context.Root.Process(buttonStrings[i]), string.Empty, buttonNames[i]);
			}
		}
	}

	/// <summary>
	/// Init the specified title, content, callback, numButtons, path and forceInteractableInTutorial.
	/// Setup the dialog without any button context.  Used for custom button inits later.
	/// </summary>
	/// <param name="title">Title.</param>
	/// <param name="content">Content.</param>
	/// <param name="callback">Callback.</param>
	/// <param name="numButtons">Number buttons.</param>
	/// <param name="path">Path.</param>
	/// <param name="forceInteractableInTutorial">If set to <c>true</c> force interactable in tutorial.</param>
	public virtual void Init(string title, string content, Call<GameObject> callback, int numButtons, string path = "", bool forceInteractableInTutorial = false)
	{
		if(!string.IsNullOrEmpty(path))
		{
			gameObject.SetContext(path);
		}

		mForceInteractableInTutorial = forceInteractableInTutorial;
		InitPopup();

		// Exactly numButtons AddButton calls must follow. Fewer leave the dialog hidden, and more
		// run past the end of mButtons.
		mButtons = new SimpleButton[numButtons];

		mCallback = callback;

		HeaderLabel.text = Context.Root.Process(title);
		ContentLabel.SetText(content);

		mCurrentNumButtons = 0;
		mNumButtons = numButtons;

		// With no buttons nothing would trigger the layout pass, so the dialog is shown at once.
		if(mNumButtons == 0)
		{
			UpdatePositionAndDisplay();
		}
	}

	/// <summary>
	/// Adds the button.  struct input.
	/// Used to add a button in a more neat method if struct.
	/// </summary>
	/// <param name="setup">Setup.</param>
	public void AddButton(ButtonSetup setup)
	{
		// The back button then acts as a click on this button, matched by id.
		if(setup.isBackButtonDefault)
		{
			DefaultAction = setup.id;
		}

		AddButton(setup.buttonType, setup.label == null ? "[/s.close:U]" : setup.label, 
		          setup.contextpath == null ? string.Empty : setup.contextpath, 
		          setup.id == null ? setup.label.ToLower() : setup.id);
	}
		
	/// <summary>
	/// Adds the button.
	/// </summary>
	/// <param name="type">Type.</param>
	/// <param name="label">Label.</param>
	/// <param name="context">Context.</param>
	/// <param name="id">Identifier.</param>
	/// <param name="callback">Callback.</param>
	public void AddButton(ButtonType type, string label, string context, string id, Call<SimpleButton> callback = null)
	{
		if(type == ButtonType.Blue)
		{
			// Each style maps to its own prefab; OnButtonLoaded builds the button from these
			// passed-through arguments.
			Singleton<DataManager>.Inst.Load<string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/BlueButton.prefab", OnButtonLoaded, label, context, id, callback);
		}
		else if(type == ButtonType.GenBlue)
		{
			Singleton<DataManager>.Inst.Load<string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/GenericBlueButton.prefab", OnButtonLoaded, label, context, id, callback);
		}
		else if(type == ButtonType.Gold)
		{
			Singleton<DataManager>.Inst.Load<string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/GenericGoldButton.prefab", OnButtonLoaded, label, context, id, callback);
		}
		else if(type == ButtonType.Red)
		{
			Singleton<DataManager>.Inst.Load<string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/RedButton.prefab", OnButtonLoaded, label, context, id, callback);
		}
        else if (type == ButtonType.Instant)
        {
            Singleton<DataManager>.Inst.Load<string, string, string, Call<SimpleButton>>("UIAssets/Prefabs/GenericComponents/GoldButton.prefab", OnButtonLoaded, label, context, id, callback);
        }
	}

	private void OnButtonLoaded(object obj, string label, string context, string id, Call<SimpleButton> callback)
	{
		GameObject prefab = obj as GameObject;
		Lib.Core.Utils.DebugUtils.Assert(obj != null);
		
		GameObject buttonGO = NGUITools.AddChild(mButtonTable.gameObject, prefab);
		// Depth is set above what the dialog already holds so the button draws on top.
		NGUITools.AdjustDepth(buttonGO, NGUITools.CalculateNextDepth(gameObject));
		
		SimpleButton button = buttonGO.GetComponent<SimpleButton>();
		
		if(button != null && button.LabelComponent != null)
		{
			button.LabelComponent.SetText(label);
		}
		button.PathComponent.Path = context;

		// mButtons fills in the order OnButtonLoaded runs.
		mButtons[mCurrentNumButtons] = button;
		mCurrentNumButtons++;

		UIEventListener.Get(button.Button.gameObject).onClick += this.CloseDialogCallback;
		// BackButtonClose looks buttons up by this name.
		button.Button.name = id;
		
		// The last button enables Update, which does the table layout on the next frame.
		if(mCurrentNumButtons == mNumButtons)
		{
			mUpdateTable = true;
			enabled = true;
		}
		
		// The per-button callback runs after the button is wired and named.
		if(callback != null)
		{
			callback.Process(button);
		}
	}

	public static ButtonSetup[] OkButtonSetup(ButtonType btype)
	{
		ButtonSetup[] setup = new ButtonSetup[] {
			new ButtonSetup() {
				buttonType = btype, 
				id = ID_OK,
				label = LABEL_OK,
			}
		};

		return setup;
	}
}
