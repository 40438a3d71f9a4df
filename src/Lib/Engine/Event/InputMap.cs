/*
 * Keeps a static list of control schemes and the index of the selected one, and raises
 * OnSchemeChanged whenever that index is set. SetSchemeFromId is the public way to change the
 * selection. It finds the first scheme whose schemeId matches and assigns the private
 * CurrentSchemeIndex setter, which checks the range and then passes the new scheme to listeners.
 */
using System;
using UnityEngine;

namespace Lib.Engine.Event {

	/// <summary>
	/// Holds the available control schemes and the currently selected one.
	/// </summary>
	public class InputMap : Lib.Core.TaldevexObject {

		public delegate void ControlSchemeDelegate(ControlScheme cs);
	    public static event ControlSchemeDelegate OnSchemeChanged;

		protected static ControlScheme[] schemes = null;
	    private static int mCurrentSchemeIndex = 0;

		public InputMap() {
		}

		/// <Summary>Returns the Current Scheme's Index
		///</Summary>
		public static int CurrentSchemeIndex {
			get {
				return mCurrentSchemeIndex;
			}

			private set {
				// The event fires on every assignment, even when the index does not change.
				Lib.Core.Utils.DebugUtils.Assert(value < schemes.Length && value >= 0, "Control scheme must be between 0 and ", schemes.Length );
                mCurrentSchemeIndex = value;
                if(OnSchemeChanged != null)
                {
                    OnSchemeChanged(GetCurrentScheme());
                }
			}
		}

	    /// <summary>Returns the Array of Control Scheme
	    ///</summary>
		public static ControlScheme[] ControlSchemes {

			get {
				return schemes;
			}
		}

		public static ControlScheme GetSchemeFromId(int id) {
			for (int i = 0; i < schemes.Length; i++) {
				if (schemes[i].schemeId == id){
					return schemes[i];
				}
			} 
			// An unknown id yields a fresh default ControlScheme rather than null.
			return new ControlScheme();
	    }

	    public static void SetSchemeFromId(int id)
	    {
	        for (int i = 0; i < schemes.Length; i++)
	        {
	            if (schemes[i].schemeId == id)
	            {
	                CurrentSchemeIndex = i;
	                // Only the first match is selected; an id with no match leaves both the
	                // selection and the listeners untouched.
	                break;
	            }
	        } 
	    }

		public static void LoadExternalSchemes() {
		}

		public static void SortScheme() {
		}


		/// <summary>Returns the Current Scheme
		///</summary>
		public static ControlScheme GetCurrentScheme() {

			return schemes[mCurrentSchemeIndex];
		}

		public static int OneOff(int i) {
			// For example, OneOff(10005) returns 5.
			return i - 10000;
		}

	}
}
