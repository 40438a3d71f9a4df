/*
 * A Unity component that registers its GameObject in the shared ScriptIDRegistry singleton under a
 * dot-separated path name. The name is built lazily from this component's trimmed name. When
 * IncludeParents is set, that name is prefixed with the path of the nearest ancestor carrying this
 * component. In that case it subscribes to that ancestor's OnNameChanged, so a rename cascades
 * downward: the child unregisters, drops its cached name, registers under the new path and raises
 * its own event. Awake registers the object, and OnDestroy unsubscribes from the parent and
 * unregisters.
 */
using System;
using UnityEngine;
using Lib.Core.Utils;

namespace Lib.Engine.Script {
	/// <summary>
	/// Has its name and path registered with this object's parents.
	/// Registry will support referencing locals with this as it's path root.
	/// </summary>
	public sealed class ScriptIDRoot : MonoBehaviour {
		[SerializeField]
		private bool ShouldAddToRegistry = true;
		[SerializeField]
		private string ScriptIDName = String.Empty;
		[SerializeField]
		private string DEBUG_FullName = String.Empty;
		[SerializeField]
		private bool IncludeParents;

		/// <summary>
		/// Cached accumulated path name.
		/// </summary>
		private string mGeneratedName;
		/// <summary>
		/// If already registered, this will be true.
		/// </summary>
		private bool mRegistered = false;
		/// <summary>
		/// Cached reference to parent; this will listen to name change events from the parent.
		/// </summary>
		private ScriptIDRoot mParent;


		public event Action OnNameChanged;

		public bool IncludesParentsInPath {
			get { return IncludeParents; }
			// With registration off, only the cached name is dropped, so the next RootName read
			// rebuilds it.
			set {
				if (IncludeParents != value) {
					IncludeParents = value;

					if (!ShouldAddToRegistry) {
						mGeneratedName = null;
					} else {
						RemoveObject();
						GenerateName();
						AddToRegistry();
					}

					if (OnNameChanged != null)
						OnNameChanged();
				}
			}
		}

		public string RootName {
			get {
				if (mGeneratedName == null)
					GenerateName();
				
				return mGeneratedName;
			}
			// RemoveObject runs before ScriptIDName changes because it reads RootName to find the
			// old registry key. Clearing mGeneratedName afterwards makes AddToRegistry build the
			// new path.
			set {
				if (ScriptIDName != value) {
					RemoveObject();

					ScriptIDName = value;
					mGeneratedName = null;

					AddToRegistry();

					if (OnNameChanged != null)
						OnNameChanged();
				}
			}
		}

		#region Unity Interface

		private void Awake() {
			if (!ShouldAddToRegistry)
				return;

			GenerateName();
			AddToRegistry();
		}

		private void OnDestroy() {
			ClearParent();

			if (!ShouldAddToRegistry)
				return;

			RemoveObject();
		}

		#endregion

		private void ForceRefresh() {
			RemoveObject();
			mGeneratedName = null;
			AddToRegistry();

			if (OnNameChanged != null)
				OnNameChanged();
		}

		private void ClearParent() {
			if (mParent != null) {
				mParent.OnNameChanged -= ForceRefresh;
				mParent = null;
			}
		}
        
		/// <summary>
		/// ClearParent runs first so rebuilding never leaves a second subscription on an earlier
		/// parent. For example, parent path "World" with own name " Door " yields "World.Door", and
		/// an empty parent path yields "Door".
		/// </summary>
		private void GenerateName() {
			ClearParent();

			ScriptIDName = ScriptIDName.Trim();

			if (IncludeParents) {
				// Find first parent with an ID.
				ScriptIDRoot parentID = null;
				Transform parent = transform.parent;
				// The search stops at the first ancestor with the component. Higher ancestors
				// contribute only through that ancestor's own RootName.
				while (parent != null && parentID == null) {
					parentID = parent.gameObject.GetComponent<ScriptIDRoot>();
					parent = parent.parent;
				}

				if (parentID != null) {
					// This read may make the parent build its own path first, recursing up the
					// hierarchy.
					mGeneratedName = parentID.RootName;
					if (mGeneratedName.Length == 0)
						mGeneratedName = ScriptIDName;
					else
						mGeneratedName = mGeneratedName + "." + ScriptIDName;


					// Add to parent.
					mParent = parentID;
					mParent.OnNameChanged += ForceRefresh;

				} else {
					mGeneratedName = ScriptIDName;
				}

			} else {
				mGeneratedName = ScriptIDName;
			}

			DEBUG_FullName = mGeneratedName;
		}

        private void RemoveObject() {
			if (!ShouldAddToRegistry)
				return;

			string nameToRemove = RootName;
			// Empty names are never added, so there is nothing to remove.
			if (!mRegistered || String.IsNullOrEmpty(nameToRemove))
				return;

			mRegistered = false;
			Singleton<ScriptIDRegistry>.Inst.RemoveObject(nameToRemove, gameObject);
		}

		private void AddToRegistry() {
			if (!ShouldAddToRegistry)
				return;

			string nameToAdd = RootName;
			if (String.IsNullOrEmpty(nameToAdd))
				return;


			if (mRegistered)
				RemoveObject();

			Singleton<ScriptIDRegistry>.Inst.AddToRegistry(nameToAdd, gameObject);
			mRegistered = true;

		}

	}
}
