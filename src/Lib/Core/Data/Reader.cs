/*
 * Each Serialize call ignores its argument and returns the next value taken from the one
 * BinaryReader, so calls must come in the same order and with the same types as when the data was
 * written; one call out of place shifts every later read. Objects are rebuilt by looking up their
 * type name in SerializbleTypes and running their own Serialize on this same reader, which
 * recurses for nested objects. In-place array calls check the stored count against the given array
 * through ReadCount.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Lib.Core.Process;
using Lib.Core.Utils;

namespace Lib.Core.Data
{
	// The ISerializer that reads binary data (descriptor packs, the game-state pack) from a stream.
	// Layout, all little-endian: bool 1 byte; byte; int/uint 4 bytes; float 4 bytes; string = bool
	// "present" then a 7-bit-length-prefixed UTF-8 string (as BinaryWriter writes it); Vector2 = x,y;
	// Rect = x,y,width,height; Vector4 = x,y,z,w; arrays, lists and dictionaries = int count
	// (-1 for null) then the elements (dictionary: key string, value); an object = its type's full
	// name as a string (absent for null) followed by what its Serialize method reads.
	public class Reader : Disposable, ISerializer
	{
		private BinaryReader mReader;

		public Reader(Stream stream)
		{
			// The true leaveOpen flag means disposing this reader does not close the stream; the
			// caller keeps it.
			mReader = new BinaryReader(stream, Encoding.UTF8, true);
		}

		public override void Dispose()
		{
			if (mReader != null)
			{
				mReader.Dispose();
				// Clearing the field makes a second Dispose skip the release.
				mReader = null;
			}
			base.Dispose();
		}

		public bool IsReader()
		{
			return true;
		}

		public bool SerializeBool(bool value)
		{
			return mReader.ReadBoolean();
		}

		public byte SerializeByte(byte value)
		{
			return mReader.ReadByte();
		}

		public int SerializeInt(int value)
		{
			return mReader.ReadInt32();
		}

		public uint SerializeUInt(uint value)
		{
			return mReader.ReadUInt32();
		}

		public float SerializeFloat(float value)
		{
			return mReader.ReadSingle();
		}

		public string SerializeString(string value)
		{
			// A false presence flag gives null, so null and "" stay distinct: null is the single
			// byte 0, while "" is a true flag followed by a zero length byte.
			return mReader.ReadBoolean() ? mReader.ReadString() : null;
		}

		public UnityEngine.Vector2 SerializeVec2(UnityEngine.Vector2 value)
		{
			float x = mReader.ReadSingle();
			float y = mReader.ReadSingle();
			return new UnityEngine.Vector2(x, y);
		}

		public UnityEngine.Rect SerializeRect(UnityEngine.Rect value)
		{
			float x = mReader.ReadSingle();
			float y = mReader.ReadSingle();
			float width = mReader.ReadSingle();
			float height = mReader.ReadSingle();
			return new UnityEngine.Rect(x, y, width, height);
		}

		public object SerializeClass(object value)
		{
			// The type name goes through SerializeString, so a false presence flag here is how a
			// null object is stored.
			string typeName = SerializeString(null);
			if (typeName == null)
			{
				return null;
			}
			Type type = Singleton<SerializbleTypes>.Inst.Find(typeName);
			if (type == null)
			{
				// Unknown names throw instead of being skipped, because the bytes that follow
				// could not be consumed at the right length.
				throw new InvalidDataException("Unknown serializable type [" + typeName + "]");
			}
			// The registry only admits classes with a parameterless constructor; a struct is boxed
			// here, so Serialize fills the boxed copy that is returned.
			object obj = Activator.CreateInstance(type);
			ISerializable serializable = obj as ISerializable;
			if (serializable != null)
			{
				serializable.Serialize(this);
			}
			else
			{
				try
				{
					// Types that do not implement ISerializable are reached through their public
					// Serialize(ISerializer) method by reflection.
					SerializbleTypes.GetSerializeMethod(type).Invoke(obj, new object[] { this });
				}
				catch (TargetInvocationException e)
				{
					// Unwrapping passes on the exception Serialize itself raised, such as an
					// InvalidDataException from a nested read, instead of the reflection wrapper.
					throw e.InnerException;
				}
			}
			return obj;
		}

		public byte[] SerializeArrayOfBytes(byte[] value)
		{
			int count = mReader.ReadInt32();
			// Any negative count gives null and 0 gives an empty array; ReadBytes can return fewer
			// bytes if the stream ends early.
			return count < 0 ? null : mReader.ReadBytes(count);
		}

		public string[] SerializeArrayOfString(string[] value)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			string[] result = new string[count];
			for (int i = 0; i < count; ++i)
			{
				result[i] = SerializeString(null);
			}
			return result;
		}

		public int SerializeArrayOfString(string[] values, int count)
		{
			// The incoming count is ignored; the stored count replaces it and is returned so the
			// caller knows how many slots were filled, and slots past it keep their old values.
			count = ReadCount(values);
			for (int i = 0; i < count; ++i)
			{
				values[i] = SerializeString(null);
			}
			return count;
		}

		public int SerializeArrayOfInt(int[] values, int count)
		{
			count = ReadCount(values);
			for (int i = 0; i < count; ++i)
			{
				values[i] = mReader.ReadInt32();
			}
			return count;
		}

		public int SerializeArrayOfFloat(float[] values, int count)
		{
			count = ReadCount(values);
			for (int i = 0; i < count; ++i)
			{
				values[i] = mReader.ReadSingle();
			}
			return count;
		}

		public UnityEngine.Vector4[] SerializeArrayOfVector4(UnityEngine.Vector4[] value)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			UnityEngine.Vector4[] result = new UnityEngine.Vector4[count];
			for (int i = 0; i < count; ++i)
			{
				float x = mReader.ReadSingle();
				float y = mReader.ReadSingle();
				float z = mReader.ReadSingle();
				float w = mReader.ReadSingle();
				result[i] = new UnityEngine.Vector4(x, y, z, w);
			}
			return result;
		}

		public T[] SerializeArrayOfStructs<T>(T[] value) where T : ISerializable, new()
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			T[] result = new T[count];
			for (int i = 0; i < count; ++i)
			{
				// Struct elements carry no type name, unlike SerializeArrayOfClasses; item is a
				// local copy, so it is stored only after Serialize has filled it.
				T item = new T();
				item.Serialize(this);
				result[i] = item;
			}
			return result;
		}

		public T[] SerializeArrayOfClasses<T>(T[] value)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			T[] result = new T[count];
			for (int i = 0; i < count; ++i)
			{
				// Each element carries its own type name, so the array may hold subclasses of T or
				// nulls; a registered type that is not a T fails the cast.
				result[i] = (T)SerializeClass(null);
			}
			return result;
		}

		public int SerializeArrayOfClasses<T>(T[] values, int count)
		{
			count = ReadCount(values);
			for (int i = 0; i < count; ++i)
			{
				values[i] = (T)SerializeClass(null);
			}
			return count;
		}

		public KeyValuePair<string, string>[] SerializeArrayOfKeyValuePairs(KeyValuePair<string, string>[] value)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			KeyValuePair<string, string>[] result = new KeyValuePair<string, string>[count];
			for (int i = 0; i < count; ++i)
			{
				string key = SerializeString(null);
				// The key is read into a local first; the value string follows it in the stream.
				result[i] = new KeyValuePair<string, string>(key, SerializeString(null));
			}
			return result;
		}

		public Dictionary<string, T> SerializeDictionary<T>(Dictionary<string, T> value)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			Dictionary<string, T> result = new Dictionary<string, T>(count);
			for (int i = 0; i < count; ++i)
			{
				string key = SerializeString(null);
				// The indexer lets a repeated key keep its last value instead of throwing, but a
				// null key throws ArgumentNullException.
				result[key] = ReadValue<T>();
			}
			return result;
		}

		public List<T> SerializeList<T>(List<T> value)
		{
			int count = mReader.ReadInt32();
			if (count < 0)
			{
				return null;
			}
			List<T> result = new List<T>(count);
			for (int i = 0; i < count; ++i)
			{
				// List elements always go through SerializeClass with a type name, even for T such
				// as int or string, unlike dictionary values.
				result.Add((T)SerializeClass(null));
			}
			return result;
		}

		// the count of an in-place array, which must have room for it
		private int ReadCount(Array values)
		{
			int count = mReader.ReadInt32();
			// For a 10-slot array, stored counts 0 to 10 pass; -1 or 11 throws, since an in-place
			// call has no way to return null or grow the array.
			if (count < 0 || count > values.Length)
			{
				throw new InvalidDataException("Array count " + count + " does not fit an array of " + values.Length);
			}
			return count;
		}

		private T ReadValue<T>()
		{
			// Only these four types are read bare; every other T, uint or double included, is read
			// as a tagged object through SerializeClass.
			Type type = typeof(T);
			if (type == typeof(string))
			{
				return (T)(object)SerializeString(null);
			}
			if (type == typeof(int))
			{
				return (T)(object)mReader.ReadInt32();
			}
			if (type == typeof(float))
			{
				return (T)(object)mReader.ReadSingle();
			}
			if (type == typeof(bool))
			{
				return (T)(object)mReader.ReadBoolean();
			}
			return (T)SerializeClass(null);
		}
	}
}
