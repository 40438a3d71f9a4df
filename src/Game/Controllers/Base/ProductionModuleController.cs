/*
 * Module controller for production buildings that handles "b" banking events and points a mining
 * arm at an adjacent bonus node. DispatchEvent turns a banked amount into OnResourcesBanked plus a
 * sound, and passes other events to the base. UpdateMiningArm is called by ProducingState, by
 * position updates, on initial data load and when the attached node is disposed. It reattaches to
 * at most one node and raises OnMiningArmDirectionChanged only when the direction or activity
 * changes.
 */
using System;
using System.Collections.Generic;
using Game.Controllers.Base.ModuleStates;
using Game.Controllers.Interfaces;
using Lib;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Base
{
	public class ProductionModuleController : ModuleController, IProductionModuleController
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ProductionModuleController));

		public event Action<global::Game.Controllers.Interfaces.MiningArmDirection, bool> OnMiningArmDirectionChanged;
		public event Action<int> OnResourcesBanked;

		/// <summary>
		/// The only node whose OnDisposed is subscribed; ClearBonusNode drops it before each
		/// search.
		/// </summary>
		protected BonusNodeController mAttachedBonusNode;
		protected global::Game.Controllers.Interfaces.MiningArmDirection mMiningArmDir = global::Game.Controllers.Interfaces.MiningArmDirection.None;
		protected bool mMiningArmActive;

		public global::Game.Controllers.Interfaces.MiningArmDirection MiningArmDirection { get { return mMiningArmDir; } }

		public bool MiningArmActive { get { return mMiningArmActive; } }

		public override void Dispose()
		{
			// Unsubscribing keeps the node and position events from calling into a disposed
			// controller.
			ClearBonusNode();
			OnPositionUpdated -= OnPosUpdated;

			base.Dispose();
		}

		private void ClearBonusNode()
		{
			if (mAttachedBonusNode != null)
			{
				mAttachedBonusNode.OnDisposed -= OnAttachedBonusNodeDestroyed;
				mAttachedBonusNode = null;
			}
		}

		public override bool DispatchEvent(string[] tokens)
		{
			// tokens[2] selects the event; for "b", tokens[3] carries the amount.
			switch (tokens[2])
			{
				case "b":
					ResponseOnBankedResources(tokens[3]);
					break;
				default:
					return base.DispatchEvent(tokens);
			}

			return true;
		}

		private void ResponseOnBankedResources(string amountStr)
		{
			// With no subscribers the amount is not parsed and no sound plays.
			if (OnResourcesBanked != null)
			{
				int amount;
				if (int.TryParse(amountStr, out amount))
				{
					OnResourcesBanked(amount);
					Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromEventName("ui_bank_all"));
				}
				else
				{
					log.Error("Failed converting banked amount to string: ", amountStr);
				}
			}
		}

		public override void OnInitialBaseDataLoaded()
		{
			// Recomputes the direction with the current activity before the base handler runs;
			// position changes are followed only after this point.
			UpdateMiningArm(mMiningArmActive);

			base.OnInitialBaseDataLoaded();
			OnPositionUpdated += OnPosUpdated;
		}

		private void OnPosUpdated(Vector2 obj)
		{
			UpdateMiningArm(mMiningArmActive);
		}

		private void OnAttachedBonusNodeDestroyed()
		{
			ClearBonusNode();
			UpdateMiningArm(mMiningArmActive);
		}

		public void UpdateMiningArm(bool active)
		{
			ClearBonusNode();

			Vector2 currentPosition = GridPos;
			global::Game.Controllers.Interfaces.MiningArmDirection newDirection = global::Game.Controllers.Interfaces.MiningArmDirection.None;

			IEnumerable<BonusNodeController> bonusNodes = Controller.FindAllObjectsOf<BonusNodeController>();
			foreach (BonusNodeController bonusNode in bonusNodes)
			{
				Vector2 bonusNodePosition = bonusNode.GridPos;
				// Matches the same column within one row, or the same row within one column. For
				// example, from (4,5) a node at (4,4) gives RightBottom, (4,6) gives LeftTop,
				// (3,5) gives RightTop and (5,5) gives LeftBottom. A node on the same cell takes
				// the first branch and gives LeftTop.
				if (Mathf.Abs(currentPosition.x - bonusNodePosition.x) < float.Epsilon &&
					Mathf.Abs(currentPosition.y - bonusNodePosition.y) <= 1)
				{
					//We're vertically aligned
					if (currentPosition.y > bonusNodePosition.y)
					{
						//current's y is greater than bonus's (i.e. below)
						newDirection = global::Game.Controllers.Interfaces.MiningArmDirection.RightBottom;
					}
					else
					{
						//current's y is less than bonus's (i.e. above)
						newDirection = global::Game.Controllers.Interfaces.MiningArmDirection.LeftTop;
					}
				}
				else if (Mathf.Abs(currentPosition.y - bonusNodePosition.y) < float.Epsilon &&
				         Mathf.Abs(currentPosition.x - bonusNodePosition.x) <= 1)
				{
					//We're horizontally aligned
					if (currentPosition.x > bonusNodePosition.x)
					{
						//current's x is greater than bonus's (i.e. to the right)
						newDirection = global::Game.Controllers.Interfaces.MiningArmDirection.RightTop;
					}
					else
					{
						//current's x is lower than bonus's (i.e. to the left)
						newDirection = global::Game.Controllers.Interfaces.MiningArmDirection.LeftBottom;
					}
				}

				// The first matching node wins and is subscribed; later nodes are not checked.
				if (newDirection != global::Game.Controllers.Interfaces.MiningArmDirection.None)
				{
					mAttachedBonusNode = bonusNode;
					mAttachedBonusNode.OnDisposed += OnAttachedBonusNodeDestroyed;
					break;
				}
			}

			// No event fires when neither value changed, such as a repeat call with the same
			// position and activity.
			if ((mMiningArmActive != active) || (mMiningArmDir != newDirection))
			{
				mMiningArmDir = newDirection;
				mMiningArmActive = active;

				if (OnMiningArmDirectionChanged != null)
				{
					OnMiningArmDirectionChanged(mMiningArmDir, mMiningArmActive);
				}
			}
		}
	}
}
