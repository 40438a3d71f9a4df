/*
 * One shared instance per descriptor type. New has Json.NET deserialize a T at the reader's
 * position.
 */
using Newtonsoft.Json;

namespace Lib.Engine.Descriptor.Detail
{
	public class Creator<T> : Creator where T : Descr
	{
		public static readonly Creator<T> Inst = new Creator<T>();

		private Creator()
		{
		}

		public override Descr New(JsonSerializer serializer, JsonReader reader)
		{
			return serializer.Deserialize<T>(reader);
		}
	}
}
