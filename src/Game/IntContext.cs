/*
 * Stores int properties in one static array shared by every IntContext rather than in each object.
 * A named instance reserves a run of slots, one per name in IntKeys, starting at the global
 * counter. Every read and write turns a key into its index in IntKeys and uses mIntValues at
 * mIntIndex plus that index. Keys beginning with '/' go to the root context. Saving needs both
 * SerializeStaticData for the pool and Serialize for each instance's offset.
 */
using Lib.Core.Data;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Game {
  public class IntContext : Context {

    #region Properties
    private static readonly int INT_VALUES_COUNT = 150000;
    private int mIntIndex = 0;
    /// <summary>
    /// Shared by all instances and subclasses; after ResetStaticData replaces it, existing
    /// instances index into the new zeroed array.
    /// </summary>
    private static int[] mIntValues = new int[INT_VALUES_COUNT];
    /// <summary>
    /// Next free slot in the pool; each named constructor advances it by that instance's key count.
    /// </summary>
    public static int IntCount = 0;
    #endregion

    #region Construction
    /// <summary>
    /// Reserves no slots, so mIntIndex stays 0 until Serialize assigns it.
    /// </summary>
    public IntContext() { }

    /// <summary>
    /// Example: a CostContext created when IntCount is 14 takes slots 14 to 20 and leaves IntCount
    /// at 21. An overrun throws after IntCount has already advanced, and a null IntKeys fails here.
    /// </summary>
    public IntContext(string n) : base(n) {
      mIntIndex = IntCount;
      IntCount += IntKeys.Length;
      if (IntCount > mIntValues.Length) {
        throw new Exception("out of bounds");
      }
    }
    #endregion

    #region Functions
    public static void ResetStaticData() {
      IntCount = 0;
      mIntValues = new int[INT_VALUES_COUNT];
    }

    /// <summary>
    /// The serializer receives the pool with the used count, and its return becomes IntCount, so
    /// contexts created afterwards reserve slots after that count.
    /// </summary>
    public static void SerializeStaticData(ISerializer serializer) {
      IntCount = serializer.SerializeArrayOfInt(mIntValues, IntCount);
    }

    /// <summary>
    /// Only the offset is written; the values themselves travel with SerializeStaticData.
    /// </summary>
    public override void Serialize(ISerializer serializer) {
      mIntIndex = serializer.SerializeInt(mIntIndex);
    }

    public override IEnumerable<string> Keys {
      get {
        int count = IntKeys.Length;
        for (int i = 0; i < count; ++i) {
          yield return IntKeys[i];
        }
      }
    }

    public virtual string ObjectType { get { return "int-context"; } }

    /// <summary>
    /// Example: '/Ore' is looked up as Ore on the root, and 'a.b' is refused because the slots are
    /// flat. 'Zyn' on a CostContext at offset 14 reads slot 16, and an unknown key warns and yields
    /// 0.
    /// </summary>
    public override bool TryGetValue(string key, out int value) {
      value = 0;
      if (key.Length > 0 && '/' == key[0]) {
        key = key.Substring(1);
        return Context.mRoot.TryGetValue(key, out value);
      }
      if (key.IndexOf('.') >= 0) {
        log.Warn("", ObjectType, ": get key [", key, "] unsupported on [", "]");
        return false;
      }
      int idx = Array.IndexOf(IntKeys, key);
      if (idx >= 0) {
        value = mIntValues[mIntIndex + idx];
        return true;
      }
      log.Warn("", ObjectType, ": get key [", key, "] unsupported on [", "]");
      return false;
    }

    /// <summary>
    /// Root paths go straight to the root's float overload; local keys reuse the int lookup and
    /// widen the result.
    /// </summary>
    public override bool TryGetValue(string key, out float value) {
      if (key.Length > 0 && '/' == key[0]) {
        key = key.Substring(1);
        return Context.mRoot.TryGetValue(key, out value);
      }
      int value2;
      if (TryGetValue(key, out value2)) {
        value = (float)value2;
        return true;
      }
      value = 0f;
      return false;
    }

    /// <summary>
    /// On failure the value is null rather than an empty string.
    /// </summary>
    public override bool TryGetValue(string key, out string value) {
      if (key.Length > 0 && '/' == key[0]) {
        key = key.Substring(1);
        return Context.mRoot.TryGetValue(key, out value);
      }
      int value2;
      if (TryGetValue(key, out value2)) {
        value = value2.ToString();
        return true;
      }
      value = null;
      return false;

    }

    /// <summary>
    /// Always fails, because an IntContext holds only ints and no child nodes.
    /// </summary>
    protected override bool TryGetValue(string key, out ContextNode value,
        bool includeInherits = true) {
      value = null;
      log.Warn(ObjectType, ": get ContextNode key [", key, "] unsupported");
      return false;
    }

    /// <summary>
    /// Values that are not a boxed int, such as a long or a float, are dropped without a warning.
    /// </summary>
    protected override void SetLeaf(string key, object value) {
      if (value is int) {
        int valueVal = (int)value;
        int idx = Array.IndexOf(IntKeys, key);
        if (idx >= 0) {
          mIntValues[mIntIndex + idx] = valueVal;
          return;
        } else {
          log.Warn("", ObjectType, ": set int on key [", key, "] = [", value, "] unsupported on [", "]");
        }
      }
    }

    /// <summary>
    /// Returns true once the key is known, whatever SetLeaf then does with the value.
    /// </summary>
    protected override bool TryUpdate(string property, object value) {
      var idx = Array.IndexOf(IntKeys, property);
      if (idx >= 0) {
        SetLeaf(property, value);
        return true;
      }
      log.Warn("", ObjectType, ": try update key [", property, "] unsupported on [", "]");
      return false;
    }

    /// <summary>
    /// An empty key returns the context itself, and a found key returns the boxed int.
    /// </summary>
    public override object GetRawValue(string key) {
      if (key.Length == 0) {
        return this;
      } else if (key.Length > 0 && '/' == key[0]) {
        key = key.Substring(1);
        return Context.Root.GetRawValue(key);
      } else {
        int idx = Array.IndexOf(IntKeys, key);
        if (idx >= 0) {
          return mIntValues[mIntIndex + idx];
        }
      }
      log.Warn("", ObjectType, " get raw key [", key, "] not found");
      return null;
    }

    /// <summary>
    /// Unlike GetRawValue, an empty key gets no special case here and yields null. The setter does
    /// not route '/' keys to the root.
    /// </summary>
    public override object this[string key] {
      get {
        if (key.Length > 0 && '/' == key[0]) {
          key = key.Substring(1);
          return Context.mRoot[key];
        } else {
          int idx = Array.IndexOf(IntKeys, key);
          if (idx >= 0) {
            return mIntValues[mIntIndex + idx];
          }
        }
        log.Warn("", ObjectType, " get key [", key, "] not found");
        return null;
      }
      set {
        SetLeaf(key, value);
      }
    }

    /// <summary>
    /// Subclasses must override this, because the named constructor and every lookup dereference
    /// it.
    /// </summary>
    public virtual string[] IntKeys { get { return null; } }
    #endregion
  }
}
