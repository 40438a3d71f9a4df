namespace Lib.Core.Data
{
	// A class or struct that reads and writes its fields through an ISerializer: each field is
	// assigned the result of the matching Serialize* call, e.g. Width = serializer.SerializeInt(Width).
	public interface ISerializable
	{
		void Serialize(ISerializer serializer);
	}
}
