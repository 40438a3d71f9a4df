/*
 * Stores the typed fields of many game data objects in four shared static pools (strings, ints,
 * floats and child nodes). Each subclass names its fields through four key arrays. A key's
 * position in its array, added to the base slot the instance takes when constructed, gives that
 * field's pool slot. Reads and writes find a key by linear search of those arrays, send keys that
 * start with '/' to the root context, and pass 'child.field' keys on to the node held in a context
 * slot. Per-instance base slots and the pools are serialized separately, so both must be restored
 * together for the slots to line up.
 */
using System;
using System.Collections.Generic;

using Lib.Core.Data;
using Lib.Engine.GameData;
using Lib.Core.Logging;


namespace Game
{
	public class ObjectContext : Context
	{
		/// <summary>
		/// Base slot of this instance in the shared string pool: its string fields occupy
		/// mStringIndex up to mStringIndex + StringKeys.Length - 1. The other three indices work
		/// the same way for their own pools.
		/// </summary>
		private int mStringIndex;
		private int mIntIndex;
		private int mFloatIndex;
		private int mContextIndex;
		
		// default keyset of default obj we wish to skip reading (note should keep this in arcadeEditor as well unless they share soruce)
		public static string[] ignoreKeys = new string[] { "BR", "brag", "bragMessage", "cardpopupdialog", "cardpopupimage", "cardpopupslotmap", "FW", "groupCostWith", "HG", "HI", "includeInExport", 
															"layout", "layoutimage", "layoutslotmap", "levelicon", "miniicon", "miniiconlocked", "repair", "serverOnly", "shipcard", "TU" };

		/// <summary>
		/// Reserves no slots, so all four base indices stay zero until Serialize reads them.
		/// </summary>
		public ObjectContext() { ++Count; }
		/// <summary>
		/// Reserves a contiguous slice in each pool, starting at the current counts. For example,
		/// with StringCount at 120 and a subclass declaring 5 string keys, this instance gets
		/// string slots 120 to 124 and StringCount becomes 125. The key properties are virtual and
		/// run here before any subclass constructor body, so subclasses must return their arrays
		/// without relying on their own constructor. The base versions return null, which would
		/// fail at .Length.
		/// </summary>
		public ObjectContext(string n) : base(n)
		{
			++Count;
			
			mStringIndex = StringCount;
			mIntIndex = IntCount;
			mFloatIndex = FloatCount;
			mContextIndex = ContextCount;
			
			StringCount += StringKeys.Length;
			IntCount += IntKeys.Length;
			FloatCount += FloatKeys.Length;
			ContextCount += ContextKeys.Length;
			
			// Checked after reserving, so a slice may end exactly at the pool size but not past
			// it.
			if (StringCount > mStringValues.Length) { throw new Exception("out of bounds"); }
			if (IntCount > mIntValues.Length) { throw new Exception("out of bounds"); }
			if (FloatCount > mFloatValues.Length) { throw new Exception("out of bounds"); }
			if (ContextCount > mContextValues.Length) { throw new Exception("out of bounds"); }
		}
		
		/// <summary>
		/// Fixed pool capacities. The key counts of every object built since the last
		/// ResetStaticData must fit within them, or construction throws.
		/// </summary>
		private static readonly int STRING_VALUES_COUNT = 30000;
		private static readonly int INT_VALUES_COUNT = 40000;
		private static readonly int FLOAT_VALUES_COUNT = 8000;
		private static readonly int CONTEXT_VALUES_COUNT = 5000;
		private static string[] mStringValues = new string[STRING_VALUES_COUNT];
		private static int[] mIntValues = new int[INT_VALUES_COUNT];
		private static float[] mFloatValues = new float[FLOAT_VALUES_COUNT];
		private static Lib.Engine.GameData.ContextNode[] mContextValues = new Lib.Engine.GameData.ContextNode[CONTEXT_VALUES_COUNT];
		
		/// <summary>
		/// Running totals shared by all instances. Count tallies constructed objects; each of the
		/// others is the next free slot in its pool and the used length that SerializeStaticData
		/// writes.
		/// </summary>
		public static int Count = 0;
		public static int StringCount = 0;
		public static int IntCount = 0;
		public static int FloatCount = 0;
		public static int ContextCount = 0;
		
		
		/// <summary>
		/// Field names for each pool, overridden per subclass. Their order fixes each field's slot
		/// offset, so reordering them changes which pool slot a key reads after deserialization.
		/// </summary>
		public virtual string[] StringKeys { get { return null; } }
		public virtual string[] IntKeys { get { return null; } }
		public virtual string[] FloatKeys { get { return null; } }
		public virtual string[] ContextKeys { get { return null; } }
		                             
		/// <summary>
		/// Used only as a label in log messages.
		/// </summary>
		public virtual string ObjectType { get { return "??"; } }
		
		/// <summary>
		/// Starts over with empty pools and zero counts. Instances created earlier keep their
		/// indices, which then point into the new, empty arrays.
		/// </summary>
		public static void ResetStaticData()
		{
			Count = 0;
			StringCount = 0;
			IntCount = 0;
			FloatCount = 0;
			ContextCount = 0;
			mStringValues = new string[STRING_VALUES_COUNT];
			mIntValues = new int[INT_VALUES_COUNT];
			mFloatValues = new float[FLOAT_VALUES_COUNT];
			mContextValues = new ContextNode[CONTEXT_VALUES_COUNT];
		}
		
		/// <summary>
		/// Writes or reads the used prefix of each pool. The serializer's return value replaces the
		/// count, which on reading restores where new instances start allocating.
		/// </summary>
		public static void SerializeStaticData(ISerializer serializer)
		{
			StringCount = serializer.SerializeArrayOfString(mStringValues, StringCount);
			IntCount = serializer.SerializeArrayOfInt(mIntValues, IntCount);
			FloatCount = serializer.SerializeArrayOfFloat(mFloatValues, FloatCount);
			ContextCount = serializer.SerializeArrayOfClasses<ContextNode>(mContextValues, ContextCount);
		}
		
		/// <summary>
		/// Only the four base indices are written per instance; the values themselves live in the
		/// pools handled by SerializeStaticData.
		/// </summary>
		public override void Serialize(Lib.Core.Data.ISerializer serializer)
		{
			mStringIndex = serializer.SerializeInt(mStringIndex);
			mIntIndex = serializer.SerializeInt(mIntIndex);
			mFloatIndex = serializer.SerializeInt(mFloatIndex);
			mContextIndex = serializer.SerializeInt(mContextIndex);
		}
		
		/// <summary>
		/// String fields are listed only when non-empty, and context fields only when a node is
		/// set. Int and float fields are always listed because their slots have no unset value.
		/// </summary>
		public override IEnumerable<string> Keys
		{
			get
			{
				int count = StringKeys.Length;
				for (int i = 0; i < count; ++i) { if (!string.IsNullOrEmpty(mStringValues[mStringIndex + i])) { yield return StringKeys[i]; } }
				count = IntKeys.Length;
				for (int i = 0; i < count; ++i) { yield return IntKeys[i]; }
				count = FloatKeys.Length;
				for (int i = 0; i < count; ++i) { yield return FloatKeys[i]; }
				count = ContextKeys.Length;
				for (int i = 0; i < count; ++i) { if (mContextValues[mContextIndex + i] != null) { yield return ContextKeys[i]; } }
			}
		}
		
		public override object GetRawValue(string key)
		{
			// An empty key names this object itself.
			if (key.Length == 0) { return this; }
			
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Context.Root.GetRawValue(key);
			}

			// For 'weapon.damage', the slot for context key 'weapon' is found and its node is
			// asked for 'damage'. Only the first two segments are used, and a missing node yields
			// null without a warning.
			if (key.IndexOf('.') >= 0)
			{
				string[] split = key.Split('.');
				int index = Array.IndexOf(ContextKeys, split[0]);
				if (index >= 0) { ContextNode node = mContextValues[mContextIndex + index]; if (node == null) { return null; } return node.GetRawValue(split[1]); }
				ContextNode.log.Warn(string.Empty, ObjectType, ": get raw key [", key, "] unsupported on [" , "]"); return null;
			}
			
			// Plain keys are searched in string, int, float, then context order, so a name in more
			// than one key array resolves to the first match. Int and float results come back
			// boxed.
			int findex;
			findex = Array.IndexOf(StringKeys, key); if (findex >= 0) { return mStringValues[mStringIndex + findex]; }
			findex = Array.IndexOf(IntKeys, key); if (findex >= 0) { return mIntValues[mIntIndex + findex]; }
			findex = Array.IndexOf(FloatKeys, key); if (findex >= 0) { return mFloatValues[mFloatIndex + findex]; }
			findex = Array.IndexOf(ContextKeys, key);
			// A context field returns whatever its node gives for the empty key.
			if (findex >= 0) { ContextNode cnode = mContextValues[mContextIndex + findex]; if (cnode == null) { return null; } return cnode.GetRawValue(string.Empty); }
			
			ContextNode.log.Warn(string.Empty, ObjectType, ": get raw key [", key, "] unsupported on [" , "]");
			return null;
		}
		
		/// <summary>
		/// Stores a child node in the slot of a context key, replacing any node already there. Any
		/// other key is logged as an error and the node is dropped.
		/// </summary>
		protected override void AddNodeValue(string key, ContextNode node)
		{
			int index = Array.IndexOf(ContextKeys, key);
			if (index >= 0)
			{
				mContextValues[mContextIndex + index] = node;
			}
			else
			{
				ContextNode.log.Error(string.Empty, ObjectType, "object-context: trying to set [", key, "] node value [", "] on a non-context name [", "]");
			}
		}
		
		protected override void SetLeaf(string key, object value)
		{
			// Array.BinarySearch needs ignoreKeys sorted under the default string comparer. An
			// entry out of that order may not be found, and its value would then be stored or
			// warned about instead of skipped.
			if (Array.BinarySearch(ignoreKeys, key) >= 0)
			{
				// don't need to warn here - just skip
				return;
			}
			
			// Dispatch is on the runtime type of value, so a boxed long or double matches neither
			// the int nor the float branch and ends in the final warning. Strings are never
			// converted to numbers here.
			if (value is string)
			{
				string s = value as string;
				int index;
				index = Array.IndexOf(StringKeys, key);
				if (index >= 0) { mStringValues[mStringIndex + index] = s; return; }
				index = Array.IndexOf(ContextKeys, key);
				// A string of the form '>/path' on a context key becomes a redirect node to
				// 'path', e.g. '>/ships.frigate' redirects to 'ships.frigate', and the recursive
				// call lands in the ContextNode branch. s.Length > 3 requires at least two
				// characters after the prefix.
				if (index >= 0 && !string.IsNullOrEmpty(s) && s.Length > 3 && s[0] == '>' && s[1] == '/')
				{
					SetLeaf(key, new GlobalRedirectedContextNode(key, s.Substring(2)));
					return;
				}
				ContextNode.log.Warn(string.Empty, ObjectType, ": set string on key [", key, "] = [", value, "] unsupported on [", "]");
				return;
			}
			
			if (value is int)
			{
				int i = (int)value;
				int index = Array.IndexOf(IntKeys, key);
				if (index >= 0)
				{
					mIntValues[mIntIndex + index] = i;
				}
				else
				{
					ContextNode.log.Warn(string.Empty, ObjectType, ": set int on key [", key, "] = [", value, "] unsupported on [", "]");
				}
				return;
			}
			
			if (value is float)
			{
				float f = (float)value;
				int index = Array.IndexOf(FloatKeys, key);
				if (index >= 0)
				{
					mFloatValues[mFloatIndex + index] = f;
				}
				else
				{
					ContextNode.log.Warn(string.Empty, ObjectType, ": set float on key [", key, "] = [", value, "] unsupported on [", "]");
				}
				return;
			}
			
			if (value is ContextNode)
			{
				AddNodeValue(key, value as ContextNode);
				return;
			}
			
			ContextNode.log.Warn(string.Empty, ObjectType, ": set any on key [", key, "] = [", value, "] unsupported on [", "]");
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

				// Unlike GetRawValue, the child node is resolved through GetContext before it is
				// indexed with the second segment.
				if (key.IndexOf('.') >= 0)
				{
					string[] split = key.Split('.');
					int index = Array.IndexOf(ContextKeys, split[0]);
					if (index >= 0) { ContextNode node = mContextValues[mContextIndex + index]; if (node == null) { return null; } node = node.GetContext(); if (node == null) { return null; } return node[split[1]]; }
					ContextNode.log.Warn(string.Empty, ObjectType, ": get key [", key, "] unsupported on [", "]"); return null;
				}
				
				// A plain key that names a context field is not searched here; it logs a warning
				// and returns null.
				int findex;
				findex = Array.IndexOf(StringKeys, key); if (findex >= 0) { return mStringValues[mStringIndex + findex]; }
				findex = Array.IndexOf(IntKeys, key); if (findex >= 0) { return mIntValues[mIntIndex + findex]; }
				findex = Array.IndexOf(FloatKeys, key); if (findex >= 0) { return mFloatValues[mFloatIndex + findex]; }
				ContextNode.log.Warn(string.Empty, ObjectType, ": get key [", key, "] unsupported on [", "]");
				return null;
			}
			set
			{
				// A 'child.field' key with exactly two segments writes into the child, creating a
				// ContextMap named after the child key when the slot is empty.
				if (key.IndexOf('.') >= 0)
				{
					string[] split = key.Split('.');
					if (split.Length == 2)
					{
						int index = Array.IndexOf(ContextKeys, split[0]);
						if (index >= 0)
						{
							ContextNode node = mContextValues[mContextIndex + index];
							if (node == null)
							{
								node = new ContextMap(split[0]);
								mContextValues[mContextIndex + index] = node;
							}
							else
							{
								node = node.GetContext();
							}
							node[split[1]] = value;
							return;
						}
					}
					// After this warning, the whole dotted key still falls through to SetLeaf,
					// which looks it up as a plain key.
					ContextNode.log.Warn(string.Empty, ObjectType, ": set value on sub key [", key, "] = [", value, "] unsupported on [", "]");
				}
				SetLeaf(key, value);
			}
		}
		
		/// <summary>
		/// String fields are parsed with float.TryParse under the current culture, and a null
		/// string fails to parse. Dotted keys return false quietly when the child slot is empty,
		/// and warn only when the child key is unknown.
		/// </summary>
		public override bool TryGetValue(string key, out float value)
		{
			value = 0f;
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Context.mRoot.TryGetValue(key, out value);
			}
			
			if (key.IndexOf('.') >= 0)
			{
				string[] split = key.Split('.');
				int index = Array.IndexOf(ContextKeys, split[0]);
				if (index >= 0)
				{
					ContextNode node = mContextValues[mContextIndex + index];
					if (node != null) { node = node.GetContext(); }
					if (node is Context) { return (node as Context).TryGetValue(split[1], out value); }
				}
				else
				{
					ContextNode.log.Warn(string.Empty, ObjectType, ": get key [", key, "] unsupported on [", "]");
				}
				return false;
			}
			
			int findex;
			findex = Array.IndexOf(StringKeys, key); if (findex >= 0) { return float.TryParse(mStringValues[mStringIndex + findex], out value); }
			findex = Array.IndexOf(IntKeys, key); if (findex >= 0) { value = mIntValues[mIntIndex + findex]; return true; }
			findex = Array.IndexOf(FloatKeys, key); if (findex >= 0) { value = mFloatValues[mFloatIndex + findex]; return true; }
			ContextNode.log.Warn(string.Empty, ObjectType, ": get key [", key, "] unsupported on [", "]"); return false;
		}
		
		/// <summary>
		/// Strings are parsed as float and then cast, which truncates toward zero: '3.9' gives 3
		/// and '-2.5' gives -2. Float fields are truncated the same way.
		/// </summary>
		public override bool TryGetValue(string key, out int value)
		{
			value = 0;
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Context.mRoot.TryGetValue(key, out value);
			}

			if (key.IndexOf('.') >= 0)
			{
				string[] split = key.Split('.');
				int index = Array.IndexOf(ContextKeys, split[0]);
				if (index >= 0)
				{
					ContextNode node = mContextValues[mContextIndex + index];
					if (node != null) { node = node.GetContext(); }
					if (node is Context) { return (node as Context).TryGetValue(split[1], out value); }
				}
				else
				{
					ContextNode.log.Warn(string.Empty, ObjectType, ": get key [", key, "] unsupported on [", "]");
				}
				return false;
			}

			int findex;
			findex = Array.IndexOf(StringKeys, key);
			if (findex >= 0)
			{
				float fvalue;
				if (float.TryParse(mStringValues[mStringIndex + findex], out fvalue))
				{
					value = (int)fvalue;
					return true;
				}
				return false;
			}
			findex = Array.IndexOf(IntKeys, key); if (findex >= 0) { value = mIntValues[mIntIndex + findex]; return true; }
			findex = Array.IndexOf(FloatKeys, key); if (findex >= 0) { value = (int)mFloatValues[mFloatIndex + findex]; return true; }
			ContextNode.log.Warn(string.Empty, ObjectType, ": get key [", key, "] unsupported on [", "]"); return false;
		}
		
		public override bool TryGetValue(string key, out string value)
		{
			value = string.Empty;
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Context.mRoot.TryGetValue(key, out value);
			}

			if (key.IndexOf('.') >= 0)
			{
				string[] split = key.Split('.');
				int index = Array.IndexOf(ContextKeys, split[0]);
				if (index >= 0)
				{
					ContextNode node = mContextValues[mContextIndex + index];
					if (node != null) { node = node.GetContext(); }
					if (node is Context) { return (node as Context).TryGetValue(split[1], out value); }
				}
				else
				{
					ContextNode.log.Warn(string.Empty, ObjectType, ": get key [", key, "] unsupported on [", "]");
				}
				return false;
			}

			int findex;
			findex = Array.IndexOf(StringKeys, key);
			if (findex >= 0)
			{
				value = mStringValues[mStringIndex + findex];
				// A string field that was never set returns false with value null, not the
				// string.Empty assigned above.
				return (value != null);
			}
			findex = Array.IndexOf(IntKeys, key);
			if (findex >= 0)
			{
				// Numbers are formatted with ToString under the current culture.
				value = mIntValues[mIntIndex + findex].ToString();
				return true;
			}
			findex = Array.IndexOf(FloatKeys, key);
			if (findex >= 0)
			{
				value = mFloatValues[mFloatIndex + findex].ToString();
				return true;
			}
			ContextNode.log.Warn(string.Empty, ObjectType, ": get key [", key, "] unsupported on [", "]"); return false;
		}
		
		/// <summary>
		/// Returns the node's GetContext result, so false means either an empty slot or a node that
		/// resolves to no context.
		/// </summary>
		protected override bool TryGetValue(string key, out ContextNode val, bool includeInherits = true)
		{
			int index = Array.IndexOf(ContextKeys, key);
			if (index >= 0) { val = mContextValues[mContextIndex + index]; if (val != null) { val = val.GetContext(); } if (val == null) { return false; } return true; }
			val = null; return false;
		}
		
		/// <summary>
		/// True means the property is a known field, not that the value was stored: SetLeaf may
		/// still drop it as ignored or warn about its type.
		/// </summary>
		protected override bool TryUpdate(string property, object value)
		{
			if (Array.IndexOf(StringKeys, property) >= 0) { SetLeaf(property, value); return true; }
			if (Array.IndexOf(IntKeys, property) >= 0) { SetLeaf(property, value); return true; }
			if (Array.IndexOf(FloatKeys, property) >= 0) { SetLeaf(property, value); return true; }
			if (Array.IndexOf(ContextKeys, property) >= 0) { SetLeaf(property, value); return true; }
			
			ContextNode.log.Warn(string.Empty, ObjectType, ": try update key [", property, "] unsupported on [", "]");
			return false;
		}
	}
}
