using Newtonsoft.Json;

namespace Lib.Engine.Descriptor.Detail
{
	/// <summary>
	/// Makes a descriptor of a registered class from the JSON stream that DescrManager positioned on it.
	/// </summary>
	public abstract class Creator
	{
		protected Creator()
		{
		}

		public abstract Descr New(JsonSerializer serializer, JsonReader reader);
	}
}
