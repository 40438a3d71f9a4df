using System.ComponentModel;
using System.Globalization;
using Lib.Core.Converter;

namespace Lib.Core.Data
{
	// A 2D vector field of a descriptor. In descriptor JSON it is the string "x,y"
	// (read by Vector2Converter); the game uses the Unity value in Val.
	[TypeConverter(typeof(Vector2Converter))]
	public struct Vector2
	{
		public UnityEngine.Vector2 Val;

		public Vector2(float x, float y)
		{
			Val = new UnityEngine.Vector2(x, y);
		}

		public override string ToString()
		{
			return Val.x.ToString(CultureInfo.InvariantCulture) + "," + Val.y.ToString(CultureInfo.InvariantCulture);
		}
	}
}
