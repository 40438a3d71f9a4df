/*
 * Shows a single reusable error popup loaded from a Resources prefab, with an optional button and
 * back-button handling. ShowMessage creates the dialog once, sets and localizes its text, and
 * resets the back-button options and callback, so ShowButton and the two setters must be called
 * after it. OnBackButtonPress lets the caller route back presses to the popup. RemoveMessage
 * destroys the dialog, so the next ShowMessage builds a new one.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game.Entity;
using Game.UIControllers.Common;
using Lib.Core.Math;
using Game.UIControllers;
using Lib.Core;

public class UserFacingErrorMessage : Singleton<UserFacingErrorMessage>
{
	private static readonly Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(UserFacingErrorMessage));

	//------------------------------------------
	// Public Members
	//------------------------------------------	
	public bool BackButtonToTriggerDialogButtonCallback { set { mBackButtonTriggersButtonCallback = value; } }
    public bool AutoQuitOnBackButton { set { mAutoQuitOnBackButton = value; } }
    /// <summary>
    /// Unity's boolean test on the GameObject is false once the object is missing or destroyed.
    /// </summary>
    public bool IsActive { get { return mDialog && mDialog.activeSelf == true; } }

    //------------------------------------------
    // Private Vars
    //------------------------------------------
    private GameObject mDialog;
	private bool mAutoQuitOnBackButton;
	private bool mBackButtonTriggersButtonCallback;
	private EventDelegate mButtonCallback;
	private string mDialogPrefabPath = "UIAssets/Prefabs/UI/Popups/UserFacingErrorMessage";

	public void ShowMessage(string message, bool logRemote = true)
	{
		log.Info("Show Message: ", message);
        UnityEngine.Object prefab = Resources.Load(mDialogPrefabPath, typeof(GameObject));
		if (prefab == null)
		{
			log.Remote("UserFacingErrorMessage prefab not found");
			return;
		}

		// The dialog is instantiated once and reused on later calls until RemoveMessage clears it.
		if (mDialog == null)
		{
			mDialog = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity) as GameObject;
		}	

		if (mDialog == null)
		{
			log.Remote("Failed to Instantiate UserFacingErrorMessage");
			return;
		}

		mDialog.SetActive(true);
		UILocalize label = mDialog.GetComponentInChildren<UILocalize>();
		if (label == null)
		{
			log.Remote("No UILabel found on UserFacingErrorMessage");
			return;
		}

		// The message is a localization key, not the text that is displayed.
		label.key = message;
		label.Localize();
		
		mAutoQuitOnBackButton = false;
		mBackButtonTriggersButtonCallback = false;		
		mButtonCallback = null;
		if (logRemote)
		{
			log.RemoteGameError("Displayed Error Message to Player", message);
		}	
	}

    public void RemoveMessage()
    {
		log.Info("UserFacingErrorMessage::RemoveMessage");
        if(mDialog != null)
            Object.Destroy(mDialog);
        mDialog = null;
    }

    public void ShowButton(string label, EventDelegate callback)
    {
		if (mDialog == null)
        {
			log.Warn("Cannot show button ", label, " mDialog is null");
			return;
		}
		
		try
		{
			// Takes the first SimpleButton, inactive ones included; a missing button or event
			// trigger throws, the error is caught below, and the popup is left without a working
			// button.
			SimpleButton simpleButton = mDialog.GetComponentsInChildren<SimpleButton>(true)[0];
			simpleButton.gameObject.SetActive(true);

            Game.UIControllers.Common.MultiStateButton.MultiStateButton button = simpleButton.Button;

			UILocalize btnLabel = simpleButton.GetComponentInChildren<UILocalize>();
			if (btnLabel != null)
			{
				btnLabel.key = label;
				btnLabel.Localize();
			}
						
			mButtonCallback = callback;			
			UIEventTrigger evt = button.gameObject.GetComponent<UIEventTrigger>();
			// Clearing first keeps only this callback on the click event, however many times
			// ShowButton is called.
			evt.onClick.Clear();
			evt.onClick.Add(callback);
		}
		catch (System.Exception e)
		{
			log.Remote("UserFacingErrorMessage Button Create Error", "Cannot setup button. UserFacingErrorMessage prefab setup incorrectly: ", e); 
		}
    }

	public bool OnBackButtonPress()
    {
		log.Info("UserFacingErrorMessage::OnBackButtonPress");
        if (mDialog != null && mDialog.activeSelf)
        {			
			log.Info("Back Button to trigger Dialog Button Callback - ", mBackButtonTriggersButtonCallback, " callback - ", mButtonCallback, " | AutoQuitOnBackButton - ", mAutoQuitOnBackButton);
            // The order is the stored button callback when that option is on, then the delayed
            // game quit, then a quit confirmation popup.
            if (mBackButtonTriggersButtonCallback && mButtonCallback != null)
            {
                mButtonCallback.Execute();                
            }
            else if (mAutoQuitOnBackButton)
            {			
				Game.Game.Inst.DelayedGameQuit();
            }
            else
            {
                RootView.Inst.SpawnQuitGamePopup();
            }
            // Returning true means the popup consumed the back press; false lets the caller handle
            // it.
            return true;
        }
        return false;
    }
}
