using System.Collections.Generic;

namespace Lib.Core.Data
{
	// Two-way field serialization: every call takes the current value and returns the value to
	// store, so one Serialize method serves reading (the value read is returned, the argument is
	// ignored) and writing (the argument is written and returned). Calls that take a count fill the
	// given array in place and return the number of elements.
	public interface ISerializer
	{
		bool IsReader();

		bool SerializeBool(bool value);

		byte SerializeByte(byte value);

		int SerializeInt(int value);

		uint SerializeUInt(uint value);

		float SerializeFloat(float value);

		string SerializeString(string value);

		UnityEngine.Vector2 SerializeVec2(UnityEngine.Vector2 value);

		UnityEngine.Rect SerializeRect(UnityEngine.Rect value);

		object SerializeClass(object value);

		byte[] SerializeArrayOfBytes(byte[] value);

		string[] SerializeArrayOfString(string[] value);

		int SerializeArrayOfString(string[] values, int count);

		int SerializeArrayOfInt(int[] values, int count);

		int SerializeArrayOfFloat(float[] values, int count);

		UnityEngine.Vector4[] SerializeArrayOfVector4(UnityEngine.Vector4[] value);

		T[] SerializeArrayOfStructs<T>(T[] value) where T : ISerializable, new();

		T[] SerializeArrayOfClasses<T>(T[] value);

		int SerializeArrayOfClasses<T>(T[] values, int count);

		KeyValuePair<string, string>[] SerializeArrayOfKeyValuePairs(KeyValuePair<string, string>[] value);

		Dictionary<string, T> SerializeDictionary<T>(Dictionary<string, T> value);

		List<T> SerializeList<T>(List<T> value);
	}
}
