using UnityEngine;

using Lib.Core.Logging;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Path Redirect")]
	public class ContextPathComponent : ContextComponent
	{
		#region Properties
		/// <summary>
		/// This value is replaced with our context path
		/// I.e. Replaces [mypath] with /top.path
		/// </summary>
		public string Path
		{
			get{ return _Path; }
			set
			{
				_Path = value;
				// Null becomes an empty string, so the Path.Length read in GenerateFullContextPath
				// never meets null through this setter.
				if (_Path == null)
				{
					log.Warn("Context path being set to null, please use String.Empty instead");
					_Path = string.Empty;
				}
				// Every assignment triggers a full rebind, even one that sets the same value.
				ForceFullRebind();
			}
		}
		[SerializeField]
		private string _Path = string.Empty;
		
		public event System.Action OnContextChanged;
		#endregion
		#region Overiden behaviours

		protected override string GenerateFullContextPath()
		{
			// A leading '/' marks the path absolute, and the parent path is never consulted.
			if (Path.Length > 0 && Path[0] == '/')
			{
				// Path is "absolute", use it as-is
				return Path;
			}

			// Otherwise it is a relitive path, look it up
			string parentPath = base.GenerateFullContextPath();

			if (string.IsNullOrEmpty(Path))
			{
				return parentPath;
			}
			else if (string.IsNullOrEmpty(parentPath))
			{
				return Path;
			}
			
			// Example: parent "/top" with Path "child" gives "/top.child".
			return parentPath + "." + Path;
		}

		[ContextMenu("Refresh Context")]
		public override void RefreshContext()
		{
			// Only OnContextChanged is raised; the base RefreshContext is not called.
			if (OnContextChanged != null)
			{
				OnContextChanged();
			}
		}
		#endregion

		#region Helpers
		private static Logger log = Log.GetLoggerForClass(typeof(ContextPathComponent));
		#endregion
	}
}
