using System;
using Lib.Core.Logging;

namespace Game.Controllers.Base
{
	// A blueprint the player is collecting: the server sets the pieces found so far (curPieces);
	// the type says how many make it whole (type.pieces). When they are all there the blueprint is
	// complete. The BaseController keeps blueprints by their object type (BLU_<item>).
	public class BlueprintController : BaseObjectController
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(BlueprintController));

		public const string PROP_CUR_PIECES = "curPieces";
		public const string TYPE_PIECES = "type.pieces";
		private const string OBJECTS_LINK_PREFIX = ">/objects.";

		// a blueprint instance appeared: its TypeId
		public static event Action<string> OnNewBlueprint;

		// (TypeId, pieces found)
		public event Action<string, int> OnNumberOfPiecesChanged;
		// TypeId
		public event Action<string> OnBlueprintComplete;

		private string mObjectType;
		private bool mComplete;

		// the type of the item the blueprint builds (type.type), or its own object type
		public string TypeId
		{
			get
			{
				string typeId;
				if (CurrentContext != null && CurrentContext.TryGetValue("type.type", out typeId) && !string.IsNullOrEmpty(typeId))
				{
					return typeId;
				}
				return mObjectType;
			}
		}

		public int NumberOfPieces
		{
			get
			{
				int pieces;
				if (CurrentContext != null && CurrentContext.TryGetValue(PROP_CUR_PIECES, out pieces))
				{
					return pieces;
				}
				return 0;
			}
		}

		public int PiecesRequired
		{
			get
			{
				int pieces;
				if (CurrentContext != null && CurrentContext.TryGetValue(TYPE_PIECES, out pieces))
				{
					return pieces;
				}
				return 0;
			}
		}

		public bool IsComplete
		{
			get { return PiecesRequired > 0 && NumberOfPieces >= PiecesRequired; }
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);

			string typeLink = CurrentContext.GetRawValue("type") as string;
			mObjectType = typeLink != null && typeLink.StartsWith(OBJECTS_LINK_PREFIX) ? typeLink.Substring(OBJECTS_LINK_PREFIX.Length) : Kind;
			mComplete = IsComplete;

			if (OnNewBlueprint != null)
			{
				OnNewBlueprint(TypeId);
			}
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);

			if (name == PROP_CUR_PIECES)
			{
				if (OnNumberOfPiecesChanged != null)
				{
					OnNumberOfPiecesChanged(TypeId, NumberOfPieces);
				}
				CheckComplete();
			}
		}

		// buys the missing pieces
		public void BuyBlueprint()
		{
			log.Info("Completing blueprint ", mObjectType, " (", NumberOfPieces, "/", PiecesRequired, ")");
			Controller.BaseComms.CompleteBlueprint(mObjectType);
		}

		private void CheckComplete()
		{
			if (!mComplete && IsComplete)
			{
				mComplete = true;
				if (OnBlueprintComplete != null)
				{
					OnBlueprintComplete(TypeId);
				}
			}
		}

		public override void Dispose()
		{
			OnNumberOfPiecesChanged = null;
			OnBlueprintComplete = null;
			base.Dispose();
		}
	}
}
