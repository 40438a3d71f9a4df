using System;
using System.Reflection;
using System.Text;

namespace Lib.Core
{
	// Root of the library's plain (non-MonoBehaviour) classes. Its ToString describes the object
	// by type name and public fields, which is what log lines print for objects passed as arguments.
	public class TaldevexObject
	{
		public TaldevexObject()
		{
		}

		public override string ToString()
		{
			Type type = GetType();
			StringBuilder sb = new StringBuilder(type.Name);
			sb.Append('{');
			FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
			for (int i = 0; i < fields.Length; ++i)
			{
				if (i > 0)
				{
					sb.Append(", ");
				}
				sb.Append(fields[i].Name).Append('=').Append(DescribeValue(fields[i].GetValue(this)));
			}
			sb.Append('}');
			return sb.ToString();
		}

		private static string DescribeValue(object value)
		{
			if (value == null)
			{
				return "null";
			}
			// nested library objects are named, not expanded, so cycles cannot recurse
			if (value is TaldevexObject)
			{
				return value.GetType().Name;
			}
			return value.ToString();
		}
	}
}
