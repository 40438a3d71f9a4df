using UnityEngine;

namespace Game.Utils
{
	// Meta map ids and the coordinates shown to players.
	// Map ids: a sector map's id is a multiple of SECTOR_ID_STRIDE (sector n = n * SECTOR_ID_STRIDE);
	// the planets of that sector follow it (sector map id + 1 .. + SECTOR_ID_STRIDE - 1).
	// Planet maps lie at y in [0, height] (PlanetView's display and bounds check), sector maps at y in [0, size];
	// players see both with x to the right and y downwards from the map's top-left corner.
	public static class MetaUtils
	{
		public const int SECTOR_ID_STRIDE = 100;

		public static bool IsSectorMap(int mapId)
		{
			return mapId % SECTOR_ID_STRIDE == 0;
		}

		// the sector map a planet map (or a sector map itself) belongs to
		public static int GetSectorMap(int mapId)
		{
			return mapId - (mapId % SECTOR_ID_STRIDE);
		}

		// zero-based number of the sector, used to pick its backgrounds, lights and colours
		public static int GetSectorIndex(int mapId)
		{
			return Mathf.Max(0, GetSectorMap(mapId) / SECTOR_ID_STRIDE - 1);
		}

		public static Vector2 PlanetToUserCoord(Vector2 pos, float width, float height)
		{
			return new Vector2(Mathf.Clamp(pos.x, 0f, width), Mathf.Clamp(pos.y, 0f, height));
		}

		public static Vector2 UserToPlanetCoord(Vector2 userCoord, float width, float height)
		{
			return new Vector2(Mathf.Clamp(userCoord.x, 0f, width), Mathf.Clamp(userCoord.y, 0f, height));
		}

		public static Vector2 SectorToUserCoord(Vector2 pos, float width, float height)
		{
			return new Vector2(Mathf.Clamp(pos.x, 0f, width), height - Mathf.Clamp(pos.y, 0f, height));
		}

		public static Vector2 UserToSectorCoord(Vector2 userCoord, float width, float height)
		{
			return new Vector2(Mathf.Clamp(userCoord.x, 0f, width), height - Mathf.Clamp(userCoord.y, 0f, height));
		}
	}
}
