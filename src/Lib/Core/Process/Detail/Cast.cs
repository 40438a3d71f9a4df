/*
 * Converts strings into typed values for the string-argument function adapters. Each Cast subclass
 * parses one target type and registers itself in Casts under that type when it is constructed.
 * Casts creates one of each in its static initializers, so the registry fills the first time Casts
 * is used. Cast<T> parses enums by name and looks up the registered converter for every other
 * type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Math;
using Lib.Core.Utils;

namespace Lib.Core.Process.Detail
{
	public class Cast : TaldevexObject
	{
		public Cast()
		{
		}

		/// <summary>
		/// The base version hands the string back unchanged, which is all CastString needs.
		/// </summary>
		public virtual object Invoke(string val)
		{
			return val;
		}
	}

	public class CastString : Cast
	{
		public CastString() {
			Casts.Register<string>(this);
		}
	}

	public class CastInt : Cast
	{
		public CastInt() {
			Casts.Register<int>(this);
		}

		public override object Invoke(string val)
		{
			return int.Parse(val);
		}
	}

	public class CastFloat : Cast
	{
		public CastFloat() {
			Casts.Register<float>(this);
		}

		public override object Invoke(string val)
		{
			// Invariant culture makes "1.5" parse the same under every system locale, while
			// int.Parse above uses the current culture.
			return float.Parse(val, System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	public class CastBool : Cast
	{
		public CastBool() {
			Casts.Register<bool>(this);
		}

		public override object Invoke(string val)
		{
			return bool.Parse(val);
		}
	}

	public class CastColor : Cast
	{
		public CastColor() {
			Casts.Register<Color>(this);
		}

		public override object Invoke(string val)
		{
			return Color32Utils.ToColor(Color32Utils.ToColor32(val));
		}
	}

	public class CastColor32 : Cast
	{
		public CastColor32() {
			Casts.Register<Color32>(this);
		}

		public override object Invoke(string val)
		{
			return Color32Utils.ToColor32(val);
		}
	}

	public class CastVector2 : Cast
	{
		public CastVector2() {
			Casts.Register<Vector2>(this);
		}

		public override object Invoke(string val) {
			// Expects exactly two comma-separated parts, so "1.5,2" splits into "1.5" and "2" and
			// gives Vector2(1.5, 2).
			string[] split = val.Split(',');
			DebugUtils.Assert(split.Length == 2, "Expected x,y: ", val);
			return new Vector2(float.Parse(split[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(split[1], System.Globalization.CultureInfo.InvariantCulture));
		}
	}

	internal static class Casts
	{
		/// <summary>
		/// This field must stay declared above the cast fields. Static initializers run in text
		/// order, and each cast's constructor calls Register, which needs the dictionary to exist
		/// already.
		/// </summary>
		private static Dictionary<System.Type, Cast> registery = new Dictionary<System.Type, Cast>();

		static Cast intCast = new CastInt();
		static Cast floatCast = new CastFloat();
		static Cast stringCast = new CastString();
		static Cast boolCast = new CastBool();
		static Cast colorCast = new CastColor();
		static Cast color32Cast = new CastColor32();
		static Cast vec2Cast = new CastVector2();

		public static T Cast<T>(string str)
		{
			if (typeof(T).IsEnum) {
				// Enum names match case-insensitively, so "red" and "Red" give the same member.
				return (T)System.Enum.Parse(typeof(T), str, true);
			}

			return (T)Lookup<T>().Invoke(str);
		}

		public static void Register<T>(Cast c)
		{
			registery[typeof(T)] = c;
		}

		/// <summary>
		/// A type with no registered cast makes the dictionary indexer throw KeyNotFoundException.
		/// </summary>
		static Cast Lookup<T>()
		{
			return registery[typeof(T)];
		}
	}
}
