using Lib.Core.Math;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
	public class CoreMathTests
	{
		private const float Eps = 1e-3f;

		// The base view is built with the descriptor's TileSize and ViewAngle (GameView: new IsoCartXForms(TileSize, ViewAngle)).
		[Theory]
		[InlineData(30f, 1f, 0f, 1f, -0.5f)]
		[InlineData(30f, 3f, 5f, 8f, 1f)]
		[InlineData(90f, -2f, 4f, 2f, 6f)]
		public void CartToIsoScalesHeightBySineOfViewAngleAndIsoToCartUndoesIt(float viewAngle, float cx, float cy, float ix, float iy)
		{
			// The tile size does not enter cartToIso in these cases.
			IsoCartXForms iso = new IsoCartXForms(100f, viewAngle);

			Vector2 isoPos = iso.cartToIso(new Vector2(cx, cy));
			Assert.Equal(ix, isoPos.x, Eps);
			Assert.Equal(iy, isoPos.y, Eps);

			Vector2 back = iso.isoToCart(isoPos);
			Assert.Equal(cx, back.x, Eps);
			Assert.Equal(cy, back.y, Eps);
		}

		// Server positions (GlobalTileSize units) go to iso and back; the out-parameter forms use precomputed factors and must agree.
		[Fact]
		public void ServerToIsoAndBackAgreeInEveryForm()
		{
			IsoCartXForms iso = new IsoCartXForms(50f, 30f);

			Vector2 a = iso.serverToIsoCoords(300f, 700f);
			Vector2 b;
			iso.serverToIsoCoords(300f, 700f, out b);
			Assert.Equal(500f, a.x, Eps);        // (3 + 7) tiles * 50
			Assert.Equal(100f, a.y, Eps);        // (7 - 3) tiles * 50 * sin(30)
			Assert.Equal(a.x, b.x, Eps);
			Assert.Equal(a.y, b.y, Eps);

			Vector2 server = iso.isoToServerCoords(a.x, a.y);
			Vector2 server2;
			iso.isoToServerCoord(a.x, a.y, out server2);
			// The round trip through iso is compared with a looser tolerance than the forward
			// values.
			Assert.Equal(300f, server.x, 0.01f);
			Assert.Equal(700f, server.y, 0.01f);
			Assert.Equal(server.x, server2.x, 0.01f);
			Assert.Equal(server.y, server2.y, 0.01f);
		}

		// Building placement (Footprint.SetToGridPositionFromWorld) snaps a cell centre back to its own cell.
		[Theory]
		[InlineData(0f, 0f)]
		[InlineData(2f, 3f)]
		[InlineData(0f, 9f)]
		[InlineData(7f, 1f)]
		public void CellCentreMapsBackToItsGridCell(float gx, float gy)
		{
			IsoCartXForms iso = new IsoCartXForms(100f, 45f);

			Vector2 centre = iso.cartGridToIsoCellCenter(new Vector2(gx, gy));
			Vector2 cell = iso.getCartesianGridCoordinatesAt(centre);

			// Exact equality, because grid cells are whole numbers.
			Assert.Equal(gx, cell.x);
			Assert.Equal(gy, cell.y);
		}
	}
}
