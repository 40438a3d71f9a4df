/*
 * Defines the nodes that hold data in the game's context tree. The base ContextNode's accessors
 * all log an error and return empty results. Typed value nodes hold ints, floats, strings and
 * arbitrary objects, and a redirect node points at another path under Context.Root. Bound nodes
 * notify registered IBindable listeners when their value changes. A plain value node becomes
 * observable through Add, which returns a new bound node holding the same value, so the caller
 * must keep the returned node. Static counters track construction, finalization and live bindings.
 */
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;
using System.Collections.Generic;
namespace Lib.Engine.GameData
{

    /// <summary>
    /// Implemented by listeners that a bound node calls back when its value changes.
    /// </summary>
    public interface IBindable
    {
        void UpdateBind();
    }

    /// <summary>
    /// Implemented by nodes that can drop a listener added through Add.
    /// </summary>
    public interface IBind
    {
        void RemoveBind(IBindable b);
    }
    /// <summary>
    /// Acts as a leaf that is not a context: every lookup, add and value accessor here only logs an
    /// error and returns null, this or a default, and subclasses override the members they support.
    /// </summary>
    public abstract class ContextNode : Lib.Core.TaldevexObject, ISerializable, IContext
    {
        #region for performance analysis

        /// <summary>
        /// Counter rises in every constructor and Deleted in the finalizer, which runs only when
        /// the garbage collector reclaims a node, so Counter minus Deleted approximates the live
        /// nodes.
        /// </summary>
        public static int Counter = 0;
        public static int Deleted = 0;
        public static int ActiveBinds = 0;

        public static void ResetStaticDataNode()
        {
            Counter = 0;
            Deleted = 0;
            ActiveBinds = 0;
        }

        ~ContextNode()
        {
            Deleted++;
        }

        #endregion

        protected static Logger log = Log.GetLoggerForClass(typeof(ContextNode));

        public ContextNode()
        {
            Counter++;
        }

        public ContextNode(string k)
        {
            Counter++;
        }

        #region helpers

        /// <summary>
        /// Keyed lookup belongs to context nodes; on this base it logs an error and returns null.
        /// </summary>
        public virtual object this[string key]
        {
            get { log.Error("lookup get key [", key, "] on a non-context name [", "]"); return null; }
            set { log.Error("lookup set key [", key, "] on a non-context name [", "]"); }
        }

        public virtual object Value
        {
            get { log.Error("get value on a non-context name [", "]"); return null; }
            set { log.Error("set value on a non-context name [", "]"); }
        }

        public virtual ContextNode GetContextNode() { return this; }

        public virtual IEnumerable<string> Keys
        {
            get { log.Error("get Keys on a non-context name [", "]"); return null; }
        }

        public virtual IContext Exists(string key)
        {
            log.Error("exists context called for non-context name [", "]"); return null;
        }
        public virtual IContext Exists(IEnumerable<string> keys)
        {
            log.Error("exists context called for non-context name [", "]"); return null;
        }

        public virtual Context GetContext()
        {
            log.Error("get context called for non-context name [", "]");
            return null;
        }

        public virtual ContextNode Add(string k, IBindable b)
        {
            log.Error("trying to bind a non-context name [", "]");
            return this;
        }

        /// <summary>
        /// Defaults to the keyed indexer, which logs an error here; the value, redirect and bound
        /// nodes override it and ignore the key.
        /// </summary>
        public virtual object GetRawValue(string key)
        {
            return this[key];
        }

        public virtual void Serialize(ISerializer serializer)
        {
        }

        #endregion


        #region add

        protected virtual void AddRedirValue(string key, string redir)
        {
            log.Error("trying to set [", key, "]  redir value [", redir, "] on a non-context name [", "]");
        }
        protected virtual void AddStringValue(string key, string value)
        {
            log.Error("trying to set [", key, "]  string value [", value, "] on a non-context name [", "]");
        }
        protected virtual void AddIntValue(string key, int value)
        {
            log.Error("trying to set [", key, "]  int value [", value, "] on a non-context name [", "]");
        }
        protected virtual void AddFloatValue(string key, float value)
        {
            log.Error("trying to set [", key, "] float value [", value, "] on a non-context name [", "]");
        }
        protected virtual void AddAnyValue(string key, object value)
        {
            log.Error("trying to set [", key, "]  any value [", value, "] on a non-context name [", "]");
        }

        protected virtual void AddNodeValue(string key, ContextNode node)
        {
            log.Error("trying to set [", key, "]  node value [", "] on a non-context name [", "]");
        }
        #endregion
        #region tryGet

        /// <summary>
        /// These TryGetValue defaults report failure with 0 or an empty string; typed nodes
        /// override them to convert their value.
        /// </summary>
        public virtual bool TryGetValue(string key, out float value)
        {
            value = 0.0f;
            return false;
        }

        public virtual bool TryGetValue(string key, out int value)
        {
            value = 0;
            return false;
        }

        public virtual bool TryGetValue(string key, out string value)
        {
            value = string.Empty;
            return false;
        }

        #endregion
    }

    /// <summary>
    /// Stores a single typed value. The Value setter casts the boxed object to T, so a value of
    /// another type throws; for example, setting 5 on a float node fails because a boxed int cannot
    /// unbox as float.
    /// </summary>
    public abstract class ValueContextNode<T> : ContextNode
    {
        protected T mValue;

        public ValueContextNode() { }
        public ValueContextNode(string k, T v) : base(k) { Value = v; }

        public override object Value { get { return mValue; } set { mValue = (T)value; } }

        /// <summary>
        /// The key is ignored: a value node answers with its own value whatever is asked.
        /// </summary>
        public override object GetRawValue(string key)
        {
            return mValue;
        }
    }

    public class ValueIntContextNode : ValueContextNode<int>
    {
        public ValueIntContextNode() { }
        public ValueIntContextNode(string k, int v) : base(k, v) { }

        /// <summary>
        /// An int converts to float and to its decimal string, so every conversion succeeds.
        /// </summary>
        public override bool TryGetValue(string key, out float value)
        {
            value = mValue;
            return true;
        }

        public override bool TryGetValue(string key, out int value)
        {
            value = mValue;
            return true;
        }

        public override bool TryGetValue(string key, out string value)
        {
            value = mValue.ToString();
            return true;
        }

        /// <summary>
        /// Returns a new bound node carrying the current value with b registered; this node itself
        /// stays unbound, so the caller must put the returned node in its place.
        /// </summary>
        public override ContextNode Add(string k, IBindable b)
        {
            BoundIntContextNode ret = new BoundIntContextNode(k, mValue);
            ret.Add(k, b);
            return ret;
        }

        public override void Serialize(ISerializer serializer)
        {
            mValue = serializer.SerializeInt(mValue);
        }
    }

    public class ValueFloatContextNode : ValueContextNode<float>
    {
        public ValueFloatContextNode() { }
        public ValueFloatContextNode(string k, float v) : base(k, v) { }

        public override bool TryGetValue(string key, out float value)
        {
            value = mValue;
            return true;
        }

        public override bool TryGetValue(string key, out int value)
        {
            // The int form truncates toward zero: 3.9 gives 3 and -3.9 gives -3.
            value = (int)mValue;
            return true;
        }

        public override bool TryGetValue(string key, out string value)
        {
            value = mValue.ToString();
            return true;
        }

        public override ContextNode Add(string k, IBindable b)
        {
            BoundFloatContextNode ret = new BoundFloatContextNode(k, mValue);
            ret.Add(k, b);
            return ret;
        }

        public override void Serialize(ISerializer serializer)
        {
            mValue = serializer.SerializeFloat(mValue);
        }
    }

    public class ValueStringContextNode : ValueContextNode<string>
    {
        public ValueStringContextNode() { }
        public ValueStringContextNode(string k, string v) : base(k, v) { }

        public override bool TryGetValue(string key, out float value)
        {
            // Parsing uses float.TryParse with the current culture; text that does not parse
            // yields false and 0.
            return float.TryParse(mValue, out value);
        }

        public override bool TryGetValue(string key, out int value)
        {
            // Integers are read through float parsing, so "12.7" gives 12 and "1e3" gives 1000.
            float fval;
            if (float.TryParse(mValue, out fval))
            {
                value = (int)fval;
                return true;
            }
            value = 0;
            return false;
        }

        public override bool TryGetValue(string key, out string value)
        {
            value = mValue;
            return true;
        }

        public override ContextNode Add(string k, IBindable b)
        {
            BoundStringContextNode ret = new BoundStringContextNode(k, mValue);
            ret.Add(k, b);
            return ret;
        }

        public override void Serialize(ISerializer serializer)
        {
            mValue = serializer.SerializeString(mValue);
        }
    }

    public class ValueAnyContextNode : ValueContextNode<object>
    {
        public ValueAnyContextNode(string k, object v) : base(k, v) { }

        /// <summary>
        /// As with the other value nodes, binding yields a new BoundAnyContextNode, which detects
        /// changes with object.Equals.
        /// </summary>
        public override ContextNode Add(string k, IBindable b)
        {
            BoundAnyContextNode ret = new BoundAnyContextNode(k, mValue);
            ret.Add(k, b);
            return ret;
        }

        public override void Serialize(ISerializer serializer)
        {
            // Serializing an arbitrary object is not supported; the assert reports it and nothing
            // is passed to the serializer.
            DebugUtils.Assert(false, "Serializing ValueAnyContextNode undefined!");
        }
    }

    /// <summary>
    /// Holds a path rather than a value and resolves it against Context.Root each time it is asked,
    /// so it follows whatever node currently sits at that path.
    /// </summary>
    public class GlobalRedirectedContextNode : ContextNode
    {
        protected string mRedirection;

        public GlobalRedirectedContextNode() { }
        public GlobalRedirectedContextNode(string k, object v) : base(k) { Value = v; }

        /// <summary>
        /// Reading Value gives null; setting it stores the path and requires a string.
        /// </summary>
        public override object Value { get { return null; } set { mRedirection = (string)value; } }

        public override ContextNode GetContextNode()
        {
            return Context.Root.GetDataNode(mRedirection);
        }

        public override Context GetContext()
        {
            return Context.Root.GetDataNode(mRedirection) as Context;
        }

        public string GetRedirectPath()
        {
            return mRedirection;
        }

        public override object GetRawValue(string key)
        {
            // For a path "player/stats", this returns ">/player/stats".
            return ">/" + mRedirection;
        }

        public override void Serialize(ISerializer serializer)
        {
            mRedirection = serializer.SerializeString(mRedirection);
        }
    }

    /// <summary>
    /// Adds a listener list to a value node. Add ignores a listener that is already present and
    /// returns this node, so binding twice to a bound node keeps the same node and the same count.
    /// </summary>
    public class BoundContextNode<T> : ValueContextNode<T>, IBind
    {
        private List<IBindable> mBindings = new List<IBindable>();

        public BoundContextNode(string k, T v) : base(k, v) { }

        public override object Value { get { return mValue; }
                                       set
                                       {
                                           // object.Equals compares the boxed new value with the
                                           // stored one, so only a real change notifies listeners.
                                           if (!object.Equals(value, mValue))
                                           {
                                               mValue = (T)value;
                                               UpdateBind();
                                           }
                                       }
        }


        public override object GetRawValue(string key)
        {
            return mValue;
        }

        public override ContextNode Add(string k, IBindable b)
        {
            if (!mBindings.Contains(b))
            {
                // ActiveBinds is static, so it counts listeners across every bound node.
                ActiveBinds++;
                mBindings.Add(b);
            }
            return this;
        }

        public void RemoveBind(IBindable b)
        {
            if (mBindings.Contains(b))
            {
                ActiveBinds--;
                mBindings.Remove(b);
            }
        }

        protected void UpdateBind()
        {
            // Listeners are called in the order they were added.
            mBindings.ForEach(x => x.UpdateBind());
        }

        public override void Serialize(ISerializer serializer)
        {
            // Bound nodes do not serialize their value or their listeners.
            DebugUtils.Assert(false, "Serializing BoundContextNode not supported!");
        }
    }

    public class BoundIntContextNode : BoundContextNode<int>
    {
        public BoundIntContextNode(string k, int v) : base(k, v) { }

        public override bool TryGetValue(string key, out float value)
        {
            value = mValue;
            return true;
        }

        public override bool TryGetValue(string key, out int value)
        {
            value = mValue;
            return true;
        }

        public override bool TryGetValue(string key, out string value)
        {
            value = mValue.ToString();
            return true;
        }

        public override object Value
        {
            get { return mValue; }
            set
            {
                // Unboxing to int throws when handed any other boxed type, such as a float.
                int tmp = (int)value;
                if (tmp != mValue)
                {
                    mValue = tmp;
                    UpdateBind();
                }
            }
        }
    }

    public class BoundFloatContextNode : BoundContextNode<float>
    {
        public BoundFloatContextNode(string k, float v) : base(k, v) { }

        public override bool TryGetValue(string key, out float value)
        {
            value = mValue;
            return true;
        }

        public override bool TryGetValue(string key, out int value)
        {
            value = (int)mValue;
            return true;
        }

        public override bool TryGetValue(string key, out string value)
        {
            value = mValue.ToString();
            return true;
        }
        public override object Value
        {
            get { return mValue; }
            set
            {
                float tmp = (float)value;
                // NaN never equals itself, so assigning NaN notifies listeners every time, even
                // when NaN is already stored.
                if (tmp != mValue)
                {
                    mValue = tmp;
                    UpdateBind();
                }
            }
        }
    }

    public class BoundStringContextNode : BoundContextNode<string>
    {
        public BoundStringContextNode(string k, string v) : base(k, v) { }

        public override bool TryGetValue(string key, out float value)
        {
            return float.TryParse(mValue, out value);
        }

        public override bool TryGetValue(string key, out int value)
        {
            float fval;
            if (float.TryParse(mValue, out fval))
            {
                value = (int)fval;
                return true;
            }
            value = 0;
            return false;
        }

        public override bool TryGetValue(string key, out string value)
        {
            value = mValue;
            return true;
        }

        public override object Value
        {
            get { return mValue; }
            set
            {
                string tmp = (string)value;
                // String != compares contents, so assigning an equal string built elsewhere does
                // not notify.
                if (tmp != mValue)
                {
                    mValue = tmp;
                    UpdateBind();
                }
            }
        }
    }

    public class BoundAnyContextNode : BoundContextNode<object>
    {
        /// <summary>
        /// Relies on the base setter, so change detection uses object.Equals, which for reference
        /// types without an override compares identity.
        /// </summary>
        public BoundAnyContextNode(string k, object v) : base(k, v) { }
    }

}
