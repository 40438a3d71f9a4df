// Stand-in for Unity's serializer's part in making a script (UnityEngine): a new component's serialized fields of the
// scripts' own [Serializable] classes, arrays and lists are never null, as Unity fills them when it creates the component.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class SerializedDefaults
	{
		// Unity's serializer stops at this depth of nested classes.
		private const int kMaxDepth = 7;
		private const BindingFlags kFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		public static void Fill(object obj)
		{
			Fill(obj, 0);
		}

		private static void Fill(object obj, int depth)
		{
			for (Type t = obj.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(kFlags))
				{
					if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized || f.GetValue(obj) != null)
					{
						continue;
					}
					if (!f.IsPublic && f.GetCustomAttributes(typeof(SerializeField), true).Length == 0)
					{
						continue;
					}
					Type ft = f.FieldType;
					if (ft.IsArray && ft.GetArrayRank() == 1 && IsSerializedElement(ft.GetElementType()))
					{
						f.SetValue(obj, Array.CreateInstance(ft.GetElementType(), 0));
					}
					else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>) && IsSerializedElement(ft.GetGenericArguments()[0]))
					{
						f.SetValue(obj, Activator.CreateInstance(ft));
					}
					else if (depth < kMaxDepth && IsSerializableClass(ft) && ft.GetConstructor(Type.EmptyTypes) != null)
					{
						object value = Activator.CreateInstance(ft);
						Fill(value, depth + 1);
						f.SetValue(obj, value);
					}
				}
			}
		}

		private static bool IsSerializedElement(Type t)
		{
			return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t) || t.IsValueType || IsSerializableClass(t);
		}

		private static bool IsSerializableClass(Type t)
		{
			return t.IsClass && t.IsSerializable && !t.IsAbstract && !t.IsGenericType && t.Assembly != typeof(object).Assembly
				&& !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t);
		}
	}
}
