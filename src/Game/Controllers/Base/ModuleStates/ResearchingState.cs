/*
 * Timed research in slot 3, shared with upgrading, so the two replace each other. The construction
 * display key is "research_" plus the module's "type.techType" context value; for example,
 * techType T gives "research_T". It starts on gaining focus and stops on losing focus or on
 * cancel.
 */
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class ResearchingState : ProgressState 
	{
		public const string TAG = "research"; 
		
		public override string Tag { get { return TAG; } }
		public override string VisState { get { return "active"; } }
		public override int	Priority { get { return ModuleStateManager.PRIORITY_RESEARCHING; } }
		
		public ResearchingState(ModuleStateManager manager) : base(manager) { }

		public override string GetCurrentContextMenuState()
		{
			return OwnerModule.IsPowered ? ModuleStateManager.CONTEXT_BUILDACCEL : ModuleStateManager.CONTEXT_UNPOWERED;
		}
		
		protected override void OnCancel()
		{
			string techType;
			// Without a "type.techType" entry no stop call is made; the same holds for the start
			// and stop below.
			if (OwnerModule.CurrentContext.TryGetValue("type.techType", out techType))
			{
				OwnerModule.OnStopConstruction(StringUtil.EmptyStringBuilder.Append(TAG).Append("_").Append(techType).ToString());
			}

			base.OnCancel();
		}
		public override void OnGainFocus()
		{
			base.OnGainFocus();
			
			string techType;
			if (OwnerModule.CurrentContext.TryGetValue("type.techType", out techType))
			{
				OwnerModule.OnStartConstruction(this, StringUtil.EmptyStringBuilder.Append(TAG).Append("_").Append(techType).ToString());
			}
		}
		public override void OnLoseFocus()
		{
			base.OnLoseFocus();
			
			string techType;
			if (OwnerModule.CurrentContext.TryGetValue("type.techType", out techType))
			{
				OwnerModule.OnStopConstruction(StringUtil.EmptyStringBuilder.Append(TAG).Append("_").Append(techType).ToString());
			}
		}
	}
}
