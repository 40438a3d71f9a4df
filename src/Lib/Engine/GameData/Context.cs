using System;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{

/// <summary>
/// Tree of named nodes addressed by dot paths such as "a.b.c". A leading '/' restarts the path at
/// the static root, and a key missing from a context is looked for in its "_inherits" child. This
/// base class stores nothing: TryGetValue and RemoveKey are empty, so subclasses like ContextMap
/// supply the storage.
/// </summary>
public class Context : ContextNode
{
    public Context() {}

    protected Context(string k) : base(k) {}

    //////////////////////////////////////////////////////////////////////////
    //                      Core access methods                             //
    //////////////////////////////////////////////////////////////////////////

    // Get and set data indexers operate from the root context.
    // If you reference an object context directly then the same
    // operation can be performed using that context.
    #region indexers

    public override object this[string key] {
        get { return GetData(key); }
        // Goes through SetData, so writing to an existing key updates that node in place instead
        // of replacing it.
        set { SetData(key, value); }
    }

    #endregion

    #region static access

    /// <summary>
    /// Created when the class is first used. Init, SetRootContext and ResetStaticDataContext
    /// replace it, so references to the old root or old scratch context stay attached to the old
    /// tree.
    /// </summary>
    protected static Context mRoot = new ContextMap("root");
    protected static Context mScratch = null;
    public static Context Root { get { return mRoot; } }
    public static Context Scratch {
        get {
            if(mScratch == null) {
                // Get creates the "scratch" child as a ContextMap if it is absent, so reading
                // Scratch can add a node to Root. After ResetStaticDataContext, Root is null and
                // this throws until Init or SetRootContext runs.
                mScratch = Root.Get("scratch");
            }
            return mScratch;
        }
    }

    public static void Init() {
        log.Info("Resetting context");
        mRoot = new ContextMap("root");
        // Scratch is rebuilt eagerly so it never points into the discarded root.
        mScratch = Root.Get("scratch");
    }

    public static void SetRootContext(Context rootContext) {
        mRoot = rootContext;
        // Adds "scratch" to the supplied root if that root lacks it.
        mScratch = Root.Get("scratch");
    }
    #endregion
 
    //////////////////////////////////////////////////////////////////////////
    //                              API  Methods                             //
    //////////////////////////////////////////////////////////////////////////
    #region data lookup
    public object GetData(string[] keys) {
        ContextNode node = GetDataNode(keys);
        return node == null ? null : node.Value;
    }
    
    /// <summary>
    /// Public entry point, because SetData itself is private.
    /// </summary>
    public void Set(string key, object value) {
        SetData(key, value);
    }

    /// <summary>
    /// The three typed overloads share the same path rules. An empty key gives false with the
    /// default value, and a null key throws on key.Length.
    /// </summary>
    public override bool TryGetValue(string key, out float value) 
    {
        value = 0;
        if(key.Length == 0) {
            return false;
        }
        if(key.Length > 0 && key[0] == '/') {
            //start at root
            key = key.Substring(1);
            return mRoot.TryGetValue(key, out value);   //try lookup at root level
        }

        if (key.IndexOf('.') >= 0)
        {
            // this is a compound lookup which has to travel from
            // outermost context to innermost checking case at each level.
            var keys = key.Split('.');
            // Every segment but the last must resolve to a Context; only the last segment is asked
            // for the typed value. For "a.b.hp", "a.b" is walked and then that context is asked
            // for "hp".
            ContextNode ctx = GetDataNode(keys.Take(keys.Length-1));
            if (ctx != null && ctx is Context)
            {
                return (ctx as Context).TryGetValue(keys[keys.Length-1], out value);
            }
            return false;

        }
        else
        {
            // The node found for key is then asked for the same key, so the node type decides how
            // its value converts to float.
            var ctx = GetDataNode(key);
            if (ctx != null) {
                return ctx.TryGetValue(key, out value);
            }
        }
       return false;
    }
    
    public override bool TryGetValue(string key, out int value) 
    {
        value = 0;
        if(key.Length == 0) return false;;      

        // handle root
        if(key.Length > 0 && key[0] == '/')
        {
            key = key.Substring(1);
            return mRoot.TryGetValue(key, out value);   //try lookup at root level
        }

        if (key.IndexOf('.') >= 0)
        {
            // this is a compound lookup which has to travel from
            // outermost context to innermost checking case at each level.
            var keys = key.Split('.');
            ContextNode ctx = GetDataNode(keys.Take(keys.Length-1));
            if (ctx != null && ctx is Context)
            {
                return (ctx as Context).TryGetValue(keys[keys.Length-1], out value);
            }
            return false;

        }
        else
        {
            var ctx = GetDataNode(key);
            if (ctx != null) {
                return ctx.TryGetValue(key, out value);
            }
        }
        return false;
    }

    public override bool TryGetValue(string key, out string value) 
    {
        value = string.Empty;
        if(key.Length == 0) return false;

        // handle root
        if(key.Length > 0 && key[0] == '/')
        {
            key = key.Substring(1);
            return mRoot.TryGetValue(key, out value);   //try lookup at root level
        }

        if (key.IndexOf('.') >= 0)
        {
            // this is a compound lookup which has to travel from
            // outermost context to innermost checking case at each level.
            var keys = key.Split('.');
            ContextNode ctx = GetDataNode(keys.Take(keys.Length-1));
            if (ctx != null && ctx is Context)
            {
                return (ctx as Context).TryGetValue(keys[keys.Length-1], out value);
            }
            return false;

        }
        else
        {
            var ctx = GetDataNode(key);
            if (ctx != null) {
                return ctx.TryGetValue(key, out value);
            }
        }
        return  false;
    }

    public override IContext Exists(string key) {

        // handle empty string search, return this
        if(string.IsNullOrEmpty(key)) {
            return this;
        }

        // An empty key returns this, so the index is always valid here.
        if(key[0] == '/') {
            //start at root
            key = key.Substring(1);
            return mRoot.Exists(key);   
        }
        
        if (key.IndexOf('.') == -1) {
            ContextNode node;
            if (TryGetValue(key, out node)) {
                // Uses the default TryGetValue, which includes "_inherits", so an inherited key
                // also counts as existing.
                return node.GetContext() as IContext;
            }
            return null;

        } else {
            var keys = key.Split('.');
            return Exists(keys);
        }
    }

    /// <summary>
    /// Returns null as soon as a segment is missing or does not resolve to a context. An empty
    /// sequence returns this.
    /// </summary>
    public override IContext Exists(IEnumerable<string> keys) {
        Context ctx = this;
        foreach(string key in keys) {
            if (ctx == null) {
                return null;
            }
            ContextNode node;
            if (ctx.TryGetValue(key, out node)) {
                ctx = node.GetContext();
            } else {
                return null;
            }
        }
        return ctx;

    }

    #endregion

    #region data access    
    public Context Get(string key) {
        return WriteLookupGetData(key);
    }

    public Context Get(string key, Func<Context> newNode) {
        return WriteLookupGetData(key, newNode);
    }

    public Context Get(IEnumerable<string> keys) {
        return WriteLookupGetData(keys);
    }

    public Context Get(IEnumerable<string> keys, Context newNode) {
        var list = keys.ToArray();
        // Intermediate segments are created as plain ContextMap nodes, and only the last segment
        // uses newNode. If that last key already exists, newNode is not stored. With no keys,
        // Take(-1) and Skip(-1) yield nothing and this is returned.
        return WriteLookupGetData(list.Take(list.Length - 1)).WriteLookupGetData(list.Skip(list.Length - 1), () => newNode);
    }

    #endregion

    #region bind

    /// <summary>
    /// 
    /// /// bind PVP.status [model] - bind the PVP.status value to the model.
    /// bind *.status [model] - bind the first value of name "status" to the model (progresive search).
    /// bind PVP.*.status [model] - bind the first value of name "status" that is a child of PVP node.
    /// 
    /// </summary>
    /// <returns>
    /// The bind.
    /// </returns>
    /// <param name='key'>
    /// Key.
    /// </param>
    /// <param name='b'>
    /// The bindable to attach.
    /// </param>
    private IBind Bind(string key, IBindable b) {
        //handle a simple direct query.
        ContextNode node;
        // Only this context's own keys are checked here. The node returned by Add replaces the
        // stored one, so the bindable stays attached to what later lookups find.
        if (TryGetValue(key, out node, false)) {
            ContextNode val = node.Add(key, b);
            AddNodeValue(key, val); // overwrite the old value
            if (val is IBind) {
                return (IBind)val;
            }
        }

        //Than we lookup in the _inherits value
        if (TryGetValue("_inherits", out node, false)) {
            // Reached when the key is absent locally or its node did not produce an IBind; the
            // bind is then tried on the inherited context.
            return node.GetContext().Bind(key, b);
        }
        return null;
    }

    /// <summary>
    /// Parses "[path]" and "[path:default]" markers the same way Process does. Each path is
    /// resolved against context, with its last segment bound in the context named by the segments
    /// before it. For "x [a.b:0] y", "b" is bound in context "a".
    /// </summary>
    static void SetContextBindsInternal(IBindable bind, Context context, string value, List<IBind> binds) {
        if (string.IsNullOrEmpty(value)) {
            return;
        }

        var pieces = value.Split('[');
        if(pieces.Length < 2) {
            return; // no binds
        }

        int n = pieces.Length;
        for (int x = 1; x < n; ++x)
        {
            var sections = pieces[x].Split(']');
            if (sections.Length >= 2)
            {
                string context_key = sections[0];
                var hasDefaultVal = context_key.IndexOf(':');
                if (hasDefaultVal != -1) {
                    context_key = context_key.Substring(0, hasDefaultVal);
                }

                var keys = context_key.Split('.');

                // handle naked bind key
                string last_key = keys.Last();
                // A single-segment path resolves to context itself, because GetDataNode with no
                // keys returns this.
                Context bind_context = context.GetDataNode(keys.Take(keys.Length - 1)) as Context;
                if (bind_context != null) {

                    // see if the bind goes to a place holder, hence returning null
                    var bind_to = bind_context.Bind(last_key, bind);
                    if (bind_to != null) {
                        binds.Add(bind_to);
                    }

                    // look for possible embedded binds                    
                    object raw_value = bind_context[last_key];
                    if (raw_value is string) {
                        string embedded = (string)raw_value;
                        if (embedded.IndexOf('[') > -1)
                        {
                            // A bound value that itself holds markers also binds the bindable to
                            // those keys, so it is notified when any value it depends on changes.
                            // Nested paths resolve against the original context, not bind_context.
                            SetContextBindsInternal(bind, context, embedded, binds);
                        }
                    }
                }
            }
        }
    }
        
    public static void SetContextBinds(ref IBind[] binds, IBindable bind, Context context, string value) {
        if (binds != null) {
            // Old binds are removed first so the bindable is never registered twice. If no markers
            // are found, binds is left null.
            RemoveContextBinds(ref binds, bind);
        }
        List<IBind> newBinds = new List<IBind>();
        SetContextBindsInternal(bind, context, value, newBinds);
        if (newBinds.Count > 0) {
            binds = newBinds.ToArray();
        }

    }

    public static void RemoveContextBinds(ref IBind[] binds, IBindable bind) {
        if (binds == null) {
            return;
        }
        int n = binds.Length;
        for (int x = 0; x < n; ++x)
        {
            binds[x].RemoveBind(bind);
        }
        // Callers passing binds by ref see null afterwards, which SetContextBinds relies on.
        binds = null;
    }

    #region Processing strings

    public string Process(string value)
    {
        return Process(this, value);
    }

    /// <summary>
    /// Replaces each "[key]" or "[key:format]" with the value at key. For "Hi [name]!" with name =
    /// "Bob", the pieces are "Hi " and "name]!", giving "Hi Bob!". A value that is null falls back
    /// to the default that StringUtil extracts from the text after ':'.
    /// </summary>
    static string Process(Context context, string value) {
        // Check for binds.
        var pieces = value.Split('[');
        if(pieces.Length < 2) {
            return pieces[0]; // no binds        
        }
        bool unmatchedBind = false;
        StringBuilder      sb = new StringBuilder(pieces[0]);

        int n = pieces.Length;
        for (int x = 1; x < n; ++x)
        {
            var sections = pieces[x].Split(']');
            if (sections.Length >= 2)
            {
                var codes = sections[0].Split(':');
                object val = context != null ? context[codes[0]] : null;

				//Process default value
                if(val == null && codes.Length > 1) {
                    val = StringUtil.ExtractDefaultValue(codes[1]);
                }


                if (val != null) {

                    string strVal = val.ToString();
                    if(strVal.IndexOf('[') > -1) {
                        // Values are expanded before formatting, so a value of "[other]" is
                        // replaced by other's value.
                        strVal = Process(context, strVal);
                    }

                    if(codes.Length > 1) {
                        sb.Append(StringUtil.ProcessTextFormat(strVal,codes[1])).Append(sections[1]);
                    } else {
                        sb.Append(strVal).Append(sections[1]);
                    }

                } else {
                    // no value could be found
                    sb.Append(" ").Append(sections[1]); 
                    unmatchedBind = true;
                }
            }
            else
            {
                // Text after a '[' with no closing ']' is copied through.
                sb.Append(sections[0]);
            }
        }
        string str = sb.ToString();
        // Reprocesses while markers remain. This is skipped after any unresolved marker, since
        // repeating cannot resolve it and would keep recursing.
        if(!unmatchedBind && str.IndexOf('[') > -1) {
            return Process(context, str);
        } else {
            return str;
        }
    }

    #endregion

    #endregion

    //////////////////////////////////////////////////////////////////////////
    //                             Processing Methods                       //
    //////////////////////////////////////////////////////////////////////////
    #region lookup methods

    public override ContextNode GetContextNode() {
        return this;
    }

    public override Context GetContext() {
        return this as Context;
    }

    public void ClearData(string key) {
        if (key.Length == 0) {
            return;
        }
        if(key[0] == '/') {
            //start at root
            key = key.Substring(1);
            mRoot.ClearData(key);   //try lookup at root level
            return;
        }
        if (key.IndexOf('.') == -1) {
            // Removes only this context's own key. A key reached through "_inherits" is left in
            // the inherited context.
            RemoveKey(key);
            
        } else {
            var keys = key.Split('.');
            ContextNode ctx = this;
            int n = keys.Length;
            for (int x = 0; ctx != null && x < n - 1; ++x) {
                // Intermediate segments are read, not created, and follow "_inherits". A missing
                // link stops the removal silently.
                ctx = ReadLookup(ctx, keys[x]);
            }
            if (ctx != null && ctx is Context) {
                string finalkey = keys[n-1];
                Context fctx = ctx as Context;
                fctx.RemoveKey(finalkey);
            }
        }
    }

    /// <summary>
    /// Returns the object value at given key. Special care should be taken
    /// when calling this method. In the Context hierarchy the WriteLookupGetData
    /// call is the most general, in that it traverses the hierarchy making sure
    /// that each link is populated. Upon no data being found it can also create
    /// new context links for the data it stores into. To simply lookup data
    /// use Exists(string key) instead of this.
    /// </summary>
    protected object GetData(string key) {
        // An empty key returns the context itself, not a stored value.
        if (key.Length == 0) {
            // paths ending with trailing "." will
            // are targeting this context.
            return this;
        }
        if(key.Length > 0 && key[0] == '/') {
            //start at root
            key = key.Substring(1);
            return mRoot.GetData(key);   //try lookup at root level
        }

        if (key.IndexOf('.') >= 0) {
            // this is a compound lookup which has to travel from
            // outermost context to innermost checking case at each level.
            var keys = key.Split('.');
            ContextNode ctx = GetDataNode(keys.Take(keys.Length-1));
            if (ctx != null) {
                // Goes through the parent node's indexer, so the last segment follows that node's
                // own lookup rules.
                return ctx[keys[keys.Length-1]];
            }
            return null;

        } else {
            var ctx = GetDataNode(key);
            if (ctx != null) {
                return ctx.Value;
            }
            return null;
        }

    }
    
    public override Object GetRawValue(string key) {
        if (key.Length == 0) {
            // paths ending with trailing "." will
            // are targeting this context.
            return this;
        }
        if(key.Length > 0 && key[0] == '/') {
            //start at root
            key = key.Substring(1);
            return mRoot.GetRawValue(key);   //try lookup at root level
        }

        if (key.IndexOf('.') >= 0) {
            var keys = key.Split('.');
            ContextNode ctx = GetDataNode(keys.Take(keys.Length-1));
            if (ctx != null) {
                return ctx.GetRawValue(keys[keys.Length-1]);
            }
            return null;

        } else {
            ContextNode node;
            // A found node is asked for its raw value with an empty key, meaning the node itself.
            if (TryGetValue(key, out node)) {
                return node.GetRawValue(string.Empty);
            }

            return this[key];
        }
    }
    
    public object GetOrElse(string key, object orElse) {
        object result = GetData(key);
        // A stored null and a missing key both give orElse.
        return result == null ? orElse : result;

    }
    
    public ContextNode GetDataNode(string key) {
        if (key.IndexOf('.') == -1) {
            return ReadLookup(this,key);
        } else {
            var keys = key.Split('.');
            return GetDataNode(keys);
        }
    }

    private ContextNode GetDataNode(IEnumerable<string> keys) {
        ContextNode ctx = this;
        foreach(var key in keys) {
            // Once a segment misses, ctx stays null for the rest of the loop.
            if (ctx != null) {
                ctx = ReadLookup(ctx, key);
            }
        }
        return ctx;
    }

    /// <summary>
    /// Sets data at the given key. Allowed types are:
    /// int, Int32 - int values are stored using the value as a number
    /// null - any string beginning with the character '>' is fully qualified. 
    ///  e.g. SetData("this.path.value",">/global.path.value") will cause reads from [this.path.value] to
    ///  always read from [global.path.value]. This redirection is performed form the root.
    /// string - everything else is a string
    /// </summary>
    private void SetData(string key, object value) {
        if (key.Length == 0) {
            return;
        } else if(key[0] == '/') {
            //remove leading / and set at root.
            mRoot.SetData(key.Substring(1), value);
        } else {
            string final = key;
            Context ctx = this;

            if (key.IndexOf('.') != -1) {
                var keys = key.Split('.');
                int n = keys.Length;
                for (int x = 0; ctx != null && x < n-1; ++x) {
                    ctx = WriteLookup(ctx, keys[x]);
                }
                final = keys[n-1];
            }
            // Updating an existing node first keeps its type and any binds attached to it. Because
            // TryUpdate's lookup includes "_inherits", a key found only in the inherited context
            // is updated there, and every context inheriting it sees the change.
            if (!ctx.TryUpdate(final, value)) {
                ctx.SetLeaf(final, value);
            }
        }
    }
 
    /// <summary>
    /// Sets the final property value of the output. i.e. not passing through
    /// an intermediate context.
    /// </summary>
    /// <param name="property">
    /// The key at which the value should be stored.
    /// </param>
    /// <param name="value">
    /// The value to be stored.
    /// </param>
    protected virtual void SetLeaf(string property, object value) {
        // Strings starting with '>' become redirections, and only root paths (">/...") are
        // accepted. The redirect is stored without the '/'. Plain strings are interned, so
        // repeated values share one instance.
        if (value is string) {
            var svalue = (string)value;
            if (svalue.Length > 0 && svalue[0] == '>') {
                var pathname = svalue.Substring(1);
                if (pathname[0] == '/') {
                    AddRedirValue(property, pathname.Substring(1));
                } else {
                    // local redirections are not supported
                    log.Error("local redirections are not supported. Key: ", property, ", Value: ", value);
                }
            } else {
                AddStringValue(property, string.Intern(svalue));
            }
        } else if (value is Int32) {
            var ivalue = (int)value;
            AddIntValue(property, ivalue);
        } else if (value is float) {
            var fvalue = (float)value;
            AddFloatValue(property, fvalue);
        } else {
            // Types other than string, int and float, including bool and double, take the
            // unoptimised path.
            AddAnyValue(property, value);
        }
    }

    /// <summary>
    /// Implementors should look up from the given key, traversing hierarcies
    /// if necessary, to find the leaf that the value should be stored at, and
    /// then be stored there. If the key is not found the implementor should
    /// return false.
    /// </summary>
    /// <param name="property">
    /// Key.
    /// </param>
    /// <param name="value">
    /// Description.
    /// </param>
    /// <returns>
    /// Returns true if the value is updated.
    /// </returns>
    protected virtual bool TryUpdate(string property, object value) {
        ContextNode node;
        if (TryGetValue(property, out node) && node != null) {
            node.Value = value;
            return true;
        }
        return false;
    }

    private Context WriteLookup(Context context, string key) {
        // Keys are interned so node keys share instances with repeated path segments.
        key = string.Intern(key);
        ContextNode ctx_node;
        if (!context.TryGetValue(key, out ctx_node)) {
            // Missing links along a write path are created as empty ContextMap nodes.
            Context child = new ContextMap(key);
            context.AddNodeValue(key, child);
            return child;
        }
        // An existing node that is not a context can give null here, which ends the walk in the
        // WriteLookupGetData loops.
        return ctx_node.GetContext();
    }

    private Context WriteLookup(Context context, string key, Func<Context> newNode) {
        key = string.Intern(key);
        ContextNode ctx_node;
        if (!context.TryGetValue(key, out ctx_node)) {
            Context child = newNode();
            context.AddNodeValue(key, child);
            return child;
        }
        return ctx_node.GetContext();
    }


    private Context WriteLookupGetData(string key) {
        if (key.Length == 0) {
            // paths ending with trailing "." will
            // are targeting this context.
            return this;
        }
        if(key[0] == '/') {
            //start at root
            return mRoot.WriteLookupGetData(key.Substring(1));
        } else  if (key.IndexOf('.') == -1) {
            return WriteLookup(this, key);
        } else {
            var keys = key.Split('.');
            return WriteLookupGetData(keys);
        }
    }

    private Context WriteLookupGetData(string key, Func<Context> newNode) {

        if (key == string.Empty) {
            // paths ending with trailing "." will
            // are targeting this context.
            return this;
        }
        if(key.Length > 0 && key[0] == '/') {
            //start at root
            return mRoot.WriteLookupGetData(key.Substring(1), newNode);
        }
        var items = key.Split('.');
        int n = items.Length;
        if (n > 1) {
            var ctx = WriteLookupGetData(items.Take(n-1));
            return ctx.WriteLookupGetData(items[n-1], newNode);
        } else {
            return WriteLookupGetData(items, newNode);
        }

    }

    private Context WriteLookupGetData(IEnumerable<string> lookup, Func<Context> newNode) {
        Context ctx = this;
        foreach(var value in lookup) {
            if (ctx != null) {
                // newNode is called for every missing segment in lookup, not just the last.
                ctx = WriteLookup(ctx, value, newNode);
            };
        }
        return ctx;
    }

    private Context WriteLookupGetData(IEnumerable<string> lookup) {
        Context ctx = this;
        foreach(var value in lookup) {
            if (ctx != null) {
                ctx = WriteLookup(ctx, value);
            };
        }
        return ctx;
    }
    
    private ContextNode ReadLookup(ContextNode context, string key)
    {        
        if (key.Length == 0) {
            // paths ending with trailing "." will
            // are targetting this context.
            return this;
        }
        // A segment starting with '/' restarts at root, and only a context node is returned from
        // there; a leaf gives null.
        if(key[0] == '/') {
            //start at root
            return ReadLookup(mRoot, key.Substring(1)) as Context;   //try lookup at root level
        }

        var ctxt = context as Context;
        if(ctxt == null)
        {
            log.Error("key lookup [",key,"] on non-context");
            // The non-context node is returned so the walk continues, and each following segment
            // logs the same error.
            return context;
        }
        
        ContextNode node;
        if (ctxt.TryGetValue(key, out node)) {
            return node.GetContextNode();
        }
        if (ctxt.TryGetValue("_inherits", out node)) {
            // Recurses, so chains of "_inherits" are followed until the key is found or a context
            // has no "_inherits".
            return ReadLookup(node.GetContext(), key);
        }
        return null;
    }

    protected virtual void RemoveKey(string key) {

    }

    /// <summary>
    /// Default for contexts without storage: nothing is ever found.
    /// </summary>
    protected virtual bool TryGetValue(string key, out ContextNode val, bool includeInherits = true) {
        val = null;
        return false;
    }

    #endregion

    #region refelection read / write

    public void WriteTypeReflected(object data) {
        if (data == null) {
            log.Warn("Unable to write reflected data for a null object");
            return;
        }
        // GetFields returns public fields only, static ones included.
        var fields = data.GetType().GetFields();
        for (int x = 0; x < fields.Length; ++x)
        {
            FieldInfo info = fields[x];
            string key = info.Name;
            object obj = info.GetValue(data);
            if (obj == null || string.IsNullOrEmpty(key)) continue;

            // SetData accepts certain types, let string through this
            // seemingly pointless step is to add this option in the future
            // and remove its incorporation here.
            // i.e. SetData(key = "value", (string)value = "You pressed [something]")
            if (obj is string)
            {
                var svalue = (string)obj;
                object hasPathValue = GetRawValue(key);
                // Changing to or from a redirection needs the old node removed first. Otherwise
                // SetData would update the existing node in place, keeping a plain string node
                // where a redirect is wanted, or keeping the redirect node.
                if ((svalue != string.Empty && svalue[0] == '>') ||
                    (hasPathValue is string && 
                     !string.IsNullOrEmpty((string)hasPathValue) &&
                     ((string)hasPathValue)[0] == '>')) {
                    //clear old value if it is either a redirection
                    //or is about to be assigned a redirection
                    ClearData(key); 
                }
                this[key] = svalue;
                continue;
            } 

            if(obj is float || obj is int) {
                this[key] = obj; //these are handled by SetData directly
            } else if (obj is bool) {
                // Stored as 1 or 0 so the value gets an int node instead of going through
                // AddAnyValue.
                this[key] = (bool)obj ? 1: 0;
            } else if (!(info.IsStatic && info.FieldType == info.DeclaringType)) {
                // Other objects become child contexts named after the field, created if absent.
                Context reflected = Get(key);
                reflected.WriteTypeReflected(obj);
            }
        }
    }

	public static void ResetStaticDataContext() {
		mRoot = null;
		mScratch = null;
	}
	#endregion
}

/// <summary>
/// Default implementation of Context backing data store with a dictionary.
/// </summary>
public class ContextMap : Context
{
    private Dictionary<string, ContextNode> mData = new Dictionary<string, ContextNode>();

    /// <summary>
    /// Initializes a new instance of the <see cref="ContextMap"/> class.
    /// </summary>
    public ContextMap() {}

    public ContextMap(string n): base(n) {}

    protected override void RemoveKey(string key) {
        if (mData.ContainsKey(key)) {
            mData.Remove(key);
        }
    }

    /// <summary>
    /// Checks own keys, then "_inherits" through GetDataNode, so the inherited lookup may use
    /// dotted keys and follows its own "_inherits" chain. On failure val is always null.
    /// </summary>
    protected override bool TryGetValue(string key, out ContextNode val, bool includeInherits = true) {
        if (mData.TryGetValue(key, out val)) {
            return true;
        }

        // If the value wasn't found, check to see if it can be found in the inheritance tree of this node - ("_inherits")
        ContextNode inherits;
        if (includeInherits && mData.TryGetValue("_inherits", out inherits)) {
            var ctx_inherits = inherits.GetContext();
            if (ctx_inherits != null) {
                val = ctx_inherits.GetDataNode(key);
                if (val != null) 
                {
                    return true;
                }
            }
        }
        val = null;
        return false;
    }

    protected override void AddRedirValue(string key, string redir) {
        AddNodeValue(key, new GlobalRedirectedContextNode(key, redir));
    }

    protected override void AddStringValue(string key, string value) {
        AddNodeValue(key, new ValueStringContextNode(key, value));
    }
    protected override void AddIntValue(string key, int value) {
        AddNodeValue(key, new ValueIntContextNode(key, value));
    }
    protected override void AddFloatValue(string key, float value) {
        AddNodeValue(key, new ValueFloatContextNode(key, value));
    }
    protected override void AddAnyValue(string key, object value) {
        DebugUtils.Break("Adding any a non optimised value type for key '", key, "'");
        log.Warn("Adding any a non optimised value type for key '", key, "'");
        AddNodeValue(key, new ValueAnyContextNode(key, value));
    }

    protected override void AddNodeValue(string key, ContextNode node) {
        // Overwrites any node already stored at key.
        mData[key] = node;
    }

    public override IEnumerable<string> Keys {
        get { return mData.Keys; }
    }

    public override void Serialize(ISerializer serializer) {
        // The serializer's result replaces the dictionary, so the same call serves both reading
        // and writing.
        mData = serializer.SerializeDictionary(mData);
    }

    public void DEBUGShowKeys(string gap = "") {
        foreach (string key in this.Keys) {
            DEBUGWriteKey(key, gap);
        }
    }

    private void DEBUGWriteKey(string key, string gap) {
        if (string.IsNullOrEmpty(key)) {
            return;
        }
        ContextNode val;
        if (mData.TryGetValue(key, out val)) {
            if (val.Value != null) {
                return;
            }
            var mapVal = val as ContextMap;
            if (mapVal != null) {
                mapVal.DEBUGShowKeys(gap + "=>");
                return;
            } else {
                var ctx = val.GetContext();
                if (ctx is ContextMap) {
                    (ctx as ContextMap).DEBUGShowKeys(gap + "-->");
                }
            }
        }
    }
}

public static class ContextUtils
{
    public static void SerializeContext(ISerializer serializer, IContext context) {

    }

    /// <summary>
    /// Writes a JSON-like dump with trailing commas. Nested contexts are indented by one more tab,
    /// and null values are left out. An int 5 at key "hp" gives \t"hp": 5,\n. Floats use four
    /// decimals with the current culture's decimal separator.
    /// </summary>
    public static StringBuilder GetDebugString(IContext context, StringBuilder builder = null, string tab = "\t", string startTab = "") {
        builder = builder == null ? new StringBuilder() : builder;
        string tt = startTab + tab;
        builder.Append(startTab).Append("{\n");
        foreach (var key in context.Keys) {
            var value = context.GetRawValue(key);
            if (value is IContext) {
                builder.Append(tt).Append('\"').Append(key).Append("\":\n");
                GetDebugString((value as IContext), builder, tab, tt);
            } else if (value != null) {
                builder.Append(tt).Append('\"').Append(key);
                if (value is int || value is bool) {
                    builder.Append("\": ").Append(value).Append(",\n");
                } else if (value is float) {
                    builder.Append("\": ").Append(((float)value).ToString("0.0000")).Append(",\n");
                } else {
                    builder.Append("\": \"").Append(value).Append("\",\n");
                }
            }
        }
        builder.Append(startTab).Append("},\n");
        return builder;
    }
}

}
