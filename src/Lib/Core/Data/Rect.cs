using System;
using System.ComponentModel;
using System.Globalization;
using Lib.Core.Converter;

namespace Lib.Core.Data
{
	// A rectangle field of a descriptor. In descriptor JSON it is the string "x,y,width,height"
	// (read by RectConverter); the game uses the Unity value in Val.
	[TypeConverter(typeof(RectConverter))]
	public struct Rect
	{
		public UnityEngine.Rect Val;

		public Rect(string xywh)
		{
			string[] parts = xywh.Split(',');
			if (parts.Length != 4)
			{
				throw new FormatException("Rect must be \"x,y,width,height\": " + xywh);
			}
			Val = new UnityEngine.Rect(
				float.Parse(parts[0].Trim(), CultureInfo.InvariantCulture),
				float.Parse(parts[1].Trim(), CultureInfo.InvariantCulture),
				float.Parse(parts[2].Trim(), CultureInfo.InvariantCulture),
				float.Parse(parts[3].Trim(), CultureInfo.InvariantCulture));
		}

		public override string ToString()
		{
			return Val.x.ToString(CultureInfo.InvariantCulture) + "," + Val.y.ToString(CultureInfo.InvariantCulture) + ","
				+ Val.width.ToString(CultureInfo.InvariantCulture) + "," + Val.height.ToString(CultureInfo.InvariantCulture);
		}
	}
}
