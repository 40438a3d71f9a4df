/*
 * Turns a name-change button on or off depending on whether the text in mNameChangeLabel differs
 * from the "name" value in the player-info context. Start finds that context and subscribes to the
 * input's change event, so every edit re-checks the name and sets the button state.
 * PlayerProfileContent calls SucessfulNameChange or FailedNameChange with the server outcome, and
 * both disable the button again.
 */
using System;
using UnityEngine;
using Game.UIControllers.Common;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.GameData;
using Lib.Engine.Entity.UI.UIManagement;

namespace Game.UIControllers.PlayerSettingsDialog.Components.Profile
{
    public class NameChangeButton : SimpleButton
    {
        public UIInput mInput;
        public UILabel mNameChangeLabel;
        
        private EventDelegate mNameChangedEvent;
        private Context mPlayerContext;
        
        private void Start()
        {
            mPlayerContext = Context.Root.Get("instances.base.PlayerInfo");
            // EventDelegate finds the handler by its string name, so renaming OnNameChanged
            // without changing this string breaks the subscription.
            mNameChangedEvent = new EventDelegate(this, "OnNameChanged");
            mInput.onChange.Add(mNameChangedEvent);
            
            // Runs once at start so the button has the right state before the player types
            // anything.
            OnNameChanged();
        }

        void OnDestroy()
        {
            mInput.onChange.Remove(mNameChangedEvent);
        }

        public void SucessfulNameChange(string name)
        {
            mNameChangeLabel.text = name;
            
            SetEnabled(false);
        }
        
        public void FailedNameChange()
        {
            SetEnabled(false);
        }

        private void OnNameChanged()
        {         
            if(mPlayerContext == null)
            {
                return;
            }
            
            SetEnabled(IsProposedNameDifferent);
        }

        public bool IsProposedNameDifferent
        {
            get
            {
                if(mPlayerContext == null)
                {
                    return false;
                }
                
                String currentName;            
                mPlayerContext.TryGetValue("name", out currentName);
                // This is a case-sensitive comparison, so "Bob" against a stored "bob" counts as
                // different and enables the button.
                return currentName != mNameChangeLabel.text;
            }
        }
    }
}
