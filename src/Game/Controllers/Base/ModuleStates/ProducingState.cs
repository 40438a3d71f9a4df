/*
 * Runs a module's production as a ProductionProcess on the Scheduler rather than through
 * ProgressState. mProcess doubles as the fullness flag: it is null before production starts, after
 * the process reports full through OnProductionFull, and after Dispose, and IsProductionFull reads
 * that. Each init, refresh or full report re-aims the owner's mining arm when the owner is a
 * ProductionModuleController. The vis state is written only while this state has focus.
 */
using Game.Event;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base.ModuleStates 
{
	public sealed class ProducingState : State 
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ProducingState));
		public const string TAG = "prod";

		private ProductionProcess mProcess;
		
		/// <summary>
		/// Set by the focus callbacks so that Refresh and OnProductionFull write "visstate" only
		/// while this state is current, leaving another current state's value alone.
		/// </summary>
		private bool mInFocus;

		public bool IsProductionFull	{ get{ return mProcess == null; } }

		public bool IsActive { get { return mProcess != null && !mProcess.IsPaused; } } 
		
		public override string Tag	{ get { return TAG; } }

		public override string VisState	{ get { return IsProductionFull ? "prodfull" : "normal";} }
		
		public override int	Priority { get { return ModuleStateManager.PRIORITY_PRODUCING; } }

		public ProducingState(ModuleStateManager manager) : base(manager) { }

		protected override void OnInit(float duration, float completed, bool paused)
		{
			base.OnInit(duration, completed, paused);
			// Init takes the same path as a later refresh, which creates the process on the first
			// call.
			Refresh(duration, completed, paused);

			if (!(OwnerModule is ProductionModuleController))
			{
				log.Warn("Module entered production state but is not a production module.");
			}
		}
		
		public override void Dispose()
		{
			base.Dispose();

			if (mProcess != null)
			{
				Singleton<Lib.Engine.Event.Scheduler>.Inst.Unregister(mProcess);
				mProcess.Dispose();
				mProcess = null;
			}
		}

		public override void Refresh(float duration, float completed, bool paused)
		{
			if (mProcess != null)
			{
				mProcess.Pause(paused);
				mProcess.Reset(duration, completed, true);
			}
			else
			{
				ModuleController owner = OwnerModule;
				Context currentContext = owner.CurrentContext;
				Context processContext = currentContext.Get(Tag);
	
				float capacity;
				// Without a "cargo_capacity" entry no process is created, and the state keeps
				// reporting production full.
				if (OwnerModule.CurrentContext.TryGetValue("cargo_capacity", out capacity))
				{
					if (completed < 1f)
					{
						mProcess = new ProductionProcess();
						mProcess.Init(Call.Make(OnProductionFull),
						              duration,
						              completed,
						              processContext,
						              capacity,
						              currentContext,
						              owner.FullContextStr );
						mProcess.Pause(paused);
						Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(mProcess);
					}
					else
					{
						// With completed at 1 or more, a one-off process of duration 1 is finished
						// and disposed at once, so mProcess stays null and the state reads as
						// full.
						var productionProcess = new ProductionProcess();

						productionProcess.Init(null, // Passing null forces no OnProductionFull behavior
						                       1f,
						                       completed,
						                       processContext,
						                       capacity,
						                       owner.CurrentContext,
						                       owner.FullContextStr );
						productionProcess.OnDone();
						productionProcess.Dispose();
					}
				}
			}

			var productionModuleController = OwnerModule as ProductionModuleController;
			if (productionModuleController != null)
			{
				productionModuleController.UpdateMiningArm(IsActive);
			}

			if (mInFocus)
			{
				UpdateVisState();
			}
		}

		private void OnProductionFull()
		{
			// Nulling mProcess makes IsProductionFull true and IsActive false, so the mining arm
			// below is told it is inactive.
			mProcess = null;

			var productionModuleController = OwnerModule as ProductionModuleController;
			if (productionModuleController != null)
			{
				productionModuleController.UpdateMiningArm(IsActive);
			}

			if (mInFocus)
			{
				UpdateVisState();
			}
		}

		public override void OnGainFocus()
		{
			base.OnGainFocus();

			mInFocus = true;
		}

		public override void OnLoseFocus()
		{
			base.OnLoseFocus();

			mInFocus = false;
		}

		public override string GetCurrentContextMenuState()
		{
			if (!OwnerModule.IsPowered)
			{
				return ModuleStateManager.CONTEXT_UNPOWERED;
			}

			string visState;
			// Checks run in order: unpowered, full, limited, normal. For example, a powered
			// max-level module with visstate "prodfull" returns "resfullmax"; "prodlim" counts
			// only when it equals 1.
			if (OwnerModule.CurrentContext.TryGetValue("visstate", out visState) && visState == "prodfull")
			{
				return OwnerModule.IsMaxLevel ? ModuleStateManager.CONTEXT_RESFULL_MAX : ModuleStateManager.CONTEXT_RESFULL;
			}

			int prodLimited;
			if (OwnerModule.CurrentContext.TryGetValue("prodlim", out prodLimited) && prodLimited == 1)
			{
				return OwnerModule.IsMaxLevel ? ModuleStateManager.CONTEXT_RESLIM_MAX : ModuleStateManager.CONTEXT_RESLIM;
			}

			return OwnerModule.IsMaxLevel ? ModuleStateManager.CONTEXT_NORMAL_MAX : ModuleStateManager.CONTEXT_NORMAL;
		}
	}
}
