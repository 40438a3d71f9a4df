/*
 * Maps expression strings to predicates over an IContext. Each string is registered once and later
 * fetched by exact match; a lookup that misses is logged and gets a predicate that always returns
 * false.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{

public class ExpressionManager : Singleton<ExpressionManager>
{
    protected static Logger log = Log.GetLoggerForClass(typeof(ExpressionManager));

    private Dictionary<string, Func<IContext, bool>> mExprs = new Dictionary<string, Func<IContext, bool>>();

    private static Func<IContext, bool> sLookupFailedFunc = new Func<IContext, bool>(FailedLookupFunction);
    private static bool FailedLookupFunction(IContext context) {
        return false;
    }

    public void Register(string expr, Func<IContext, bool> func) {
        // Dictionary.Add throws ArgumentException if the same expression string is registered
        // twice.
        mExprs.Add(expr, func);
    }

    public Func<IContext, bool> Lookup(string expr) {
        Func<IContext, bool> func = null;
        if (mExprs.TryGetValue(expr, out func)) {
            return func;
        }
        log.Error("expression [", expr, "] not found");
        // One shared fallback delegate serves every failed lookup.
        return sLookupFailedFunc;
    }
}

}
