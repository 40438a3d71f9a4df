using System;
using System.Collections.Generic;
using System.Reflection;
using Lib.Core.Utils;

namespace Lib.Core.Data
{
	// Registry of the types that can stand in a binary pack: every concrete class or struct of the
	// game with a parameterless constructor that is ISerializable or has a Serialize(ISerializer)
	// method (the descriptors). A pack names each object by its type's full name (see Reader).
	// Filled by Init (Registration.Init at start), or on the first lookup.
	public class SerializbleTypes : Singleton<SerializbleTypes>
	{
		private readonly object mLock = new object();
		private Dictionary<string, Type> mTypes;

		public void Init()
		{
			Dictionary<string, Type> types = new Dictionary<string, Type>();
			foreach (Type type in LoadableTypes())
			{
				if (type.IsAbstract || type.IsInterface || type.IsGenericTypeDefinition)
				{
					continue;
				}
				if (!type.IsValueType && type.GetConstructor(Type.EmptyTypes) == null)
				{
					continue;
				}
				if (typeof(ISerializable).IsAssignableFrom(type) || GetSerializeMethod(type) != null)
				{
					types[type.FullName] = type;
				}
			}
			lock (mLock)
			{
				mTypes = types;
			}
		}

		private static IEnumerable<Type> LoadableTypes()
		{
			try
			{
				return typeof(SerializbleTypes).Assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException e)
			{
				List<Type> loaded = new List<Type>();
				foreach (Type type in e.Types)
				{
					if (type != null)
					{
						loaded.Add(type);
					}
				}
				return loaded;
			}
		}

		internal Type Find(string typeName)
		{
			lock (mLock)
			{
				if (mTypes == null)
				{
					Init();
				}
				Type type;
				return mTypes.TryGetValue(typeName, out type) ? type : null;
			}
		}

		internal static MethodInfo GetSerializeMethod(Type type)
		{
			return type.GetMethod("Serialize", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(ISerializer) }, null);
		}
	}
}
