/*
 * Keeps string key/value pairs in two static arrays shared by every instance, so all instances see
 * one table. Entries are sorted by key over the first Count slots so lookups can use binary
 * search, and writes insert in sorted position by shifting later entries up one slot. Only string
 * reads are supported; numeric and node lookups return false with a warning, and keys starting
 * with '/' go to the root context.
 */
using System;
using System.Collections.Generic;

using Lib.Core.Data;
using Lib.Engine.GameData;

namespace Game
{
	public class StringsContext : Context
	{
		public StringsContext() {}
		public StringsContext(string n) : base(n) {}
		
		/// <summary>
		/// Parallel arrays: mStringKeys[i] owns mStringValues[i], and only indices below Count are
		/// valid.
		/// </summary>
		private static string[] mStringKeys = new string[150000];
		private static string[] mStringValues = new string[150000];
		
		public static int Count = 0;
		
		/// <summary>
		/// Only the count is reset. Old entries past Count stay in the arrays but are skipped by
		/// every search and overwritten by later inserts.
		/// </summary>
		public static void ResetStaticData()
		{
			Count = 0;
		}
		
		public static void SerializeStaticData(ISerializer serializer)
		{
			// Keys and values are both written with the same Count, keeping the pairs aligned; the
			// second result becomes Count.
			Count = serializer.SerializeArrayOfString(mStringKeys, Count);
			Count = serializer.SerializeArrayOfString(mStringValues, Count);
		}
		
		/// <summary>
		/// Values are stored with 'as string', so a non-string value is kept as null and its key is
		/// left out here.
		/// </summary>
		public override IEnumerable<string> Keys { get { for (int i = 0; i < Count; ++i) { if (!string.IsNullOrEmpty(mStringValues[i])) { yield return mStringKeys[i]; } } } }
		
		protected override void SetLeaf(string key, object value)
		{
			// Updating an existing key needs no room, so the capacity check comes after the
			// search.
			int index = Array.BinarySearch(mStringKeys, 0, Count, key);
			if (index >= 0) { mStringValues[index] = value as string; return; }
			if (Count >= mStringValues.Length) { throw new Exception("out of bounds"); }
			// A miss returns the bitwise complement of the insertion point, and -index - 1 undoes
			// it. With keys [a, c], inserting b returns -2, giving index 1; c moves to slot 2 and
			// Count becomes 3.
			index = -index; index--;
			if (Count - index > 0)
			{
				Array.Copy(mStringValues, index, mStringValues, index + 1, Count - index);
				Array.Copy(mStringKeys, index, mStringKeys, index + 1, Count - index);
			}
			mStringKeys[index] = key;
			mStringValues[index] = value as string;
			Count++;
		}
		
		public override object GetRawValue(string key)
		{
			if (key.Length == 0) { return this; }
			
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Context.Root.GetRawValue(key);
			}

			if (key.IndexOf('.') >= 0) { ContextNode.log.Warn("strings-context: get raw key [", key, "] unsupported"); return null; }
			
			int index = Array.BinarySearch(mStringKeys, 0, Count, key);
			if (index >= 0) { return mStringValues[index]; }
			
			ContextNode.log.Warn("strings-context get raw key [", key, "] hot found");
			return null;
		}
		
		public override object this[string key]
		{
			get
			{
				if (key.Length > 0 && key[0] == '/')
				{
					key = key.Substring(1);
					return Context.mRoot[key];
				}

				// Dotted keys are not rejected here; they are simply searched as plain keys.
				int index = Array.BinarySearch(mStringKeys, 0, Count, key);
				if (index >= 0) { return mStringValues[index]; }
				ContextNode.log.Warn("strings-context get key [", key, "] not found"); return null;
			}
			set
			{
				SetLeaf(key, value);
			}
		}
		
		public override bool TryGetValue(string key, out string value)
		{
			value = null;
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Context.mRoot.TryGetValue(key, out value);
			}

			if (key.IndexOf('.') >= 0) { ContextNode.log.Warn("strings-context: get key [", key, "] unsupported"); return false; }
			
			int index = Array.BinarySearch(mStringKeys, 0, Count, key);
			// A found key returns true even when its stored value is null.
			if (index >= 0) { value = mStringValues[index]; return true; }
			return false;
		}
		
		public override bool TryGetValue(string key, out float value)
		{
			value = 0f;
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Context.mRoot.TryGetValue(key, out value);
			}

			if (key.IndexOf('.') >= 0) { ContextNode.log.Warn("strings-context: get key [", key, "] unsupported"); return false; }
			ContextNode.log.Warn("strings-context: get float key [", key, "] unsupported");
			return false;
		}
		
		public override bool TryGetValue(string key, out int value)
		{
			value = 0;
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Context.mRoot.TryGetValue(key, out value);
			}

			if (key.IndexOf('.') >= 0) { ContextNode.log.Warn("strings-context: get key [", key, "] unsupported"); return false; }
			ContextNode.log.Warn("strings-context: get int key [", key, "] unsupported"); return false;
		}
		
		protected override bool TryGetValue(string key, out ContextNode value, bool includeInherits = true)
		{
			value = null;
			ContextNode.log.Warn("strings-context: get ContextNode key [", key, "] unsupported");
			return false;
		}
	}
}
