using System;
using UnityEngine;

namespace Game.Controllers.Base
{
	// A bookmark the player saved on a meta map: its map, its position on that map and the position
	// as the player typed it (clientPos, sent with '_' for ','). Announces itself to the
	// BaseController when created, so that open meta views show it.
	public class BookmarkController : BaseObjectController
	{
		public const string PROP_MAP_ID = "mapId";
		public const string PROP_X = "x";
		public const string PROP_Y = "y";
		public const string PROP_CLIENT_POS = "clientPos";

		public event Action<Vector2> OnPosChanged;

		public int MapId
		{
			get
			{
				int mapId;
				if (CurrentContext != null && CurrentContext.TryGetValue(PROP_MAP_ID, out mapId))
				{
					return mapId;
				}
				return -1;
			}
		}

		public Vector2 Pos
		{
			get
			{
				float x = 0f, y = 0f;
				if (CurrentContext != null)
				{
					CurrentContext.TryGetValue(PROP_X, out x);
					CurrentContext.TryGetValue(PROP_Y, out y);
				}
				return new Vector2(x, y);
			}
		}

		public string ClientPos
		{
			get
			{
				string pos;
				if (CurrentContext != null && CurrentContext.TryGetValue(PROP_CLIENT_POS, out pos) && pos != null)
				{
					return pos.Replace('_', ',');
				}
				return string.Empty;
			}
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			controller.TriggerNewBookmarkEvent(this);
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);

			if ((name == PROP_X || name == PROP_Y) && OnPosChanged != null)
			{
				OnPosChanged(Pos);
			}
		}

		public override void Dispose()
		{
			OnPosChanged = null;
			base.Dispose();
		}
	}
}
