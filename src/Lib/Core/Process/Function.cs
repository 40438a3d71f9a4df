/*
 * Base type for callables driven by string arguments. The Make overloads wrap an Action in a
 * FunctionVoid, or a Func in a FunctionReturn, of the same arity. Invoke on the result parses each
 * string to its parameter type in order and then runs the delegate. Arg is the single conversion
 * point that all the adapters share.
 */
namespace Lib.Core.Process
{
    using Lib.Core.Process.Detail;
    using System;

    public abstract class Function : TaldevexObject
    {
        /// <summary>
        /// Returns null for Action-based functions and the delegate's result for Func-based ones.
        /// </summary>
        public abstract object Invoke(string[] args);

        protected Function()
        {
        }

        public static Function Make(Action f)
        {
            return new FunctionVoid(f);
        }

        public static Function Make<A>(Action<A> f)
        {
            return new FunctionVoid<A>(f);
        }

        public static Function Make<A, B>(Action<A, B> f)
        {
            return new FunctionVoid<A, B>(f);
        }

        public static Function Make<A, B, C>(Action<A, B, C> f)
        {
            return new FunctionVoid<A, B, C>(f);
        }

        public static Function Make<A, B, C, D>(Action<A, B, C, D> f)
        {
            return new FunctionVoid<A, B, C, D>(f);
        }

        public static Function Make<A, B, C, D, E>(Action<A, B, C, D, E> f)
        {
            return new FunctionVoid<A, B, C, D, E>(f);
        }

        public static Function Make<A, B, C, D, E, F>(Action<A, B, C, D, E, F> f)
        {
            return new FunctionVoid<A, B, C, D, E, F>(f);
        }

        public static Function Make<A, B, C, D, E, F, G>(Action<A, B, C, D, E, F, G> f)
        {
            return new FunctionVoid<A, B, C, D, E, F, G>(f);
        }

        public static Function Make<A, B, C, D, E, F, G, H>(Action<A, B, C, D, E, F, G, H> f)
        {
            return new FunctionVoid<A, B, C, D, E, F, G, H>(f);
        }

        public static Function Make<A, B, C, D, E, F, G, H, I>(Action<A, B, C, D, E, F, G, H, I> f)
        {
            return new FunctionVoid<A, B, C, D, E, F, G, H, I>(f);
        }

        public static Function Make<A, B, C, D, E, F, G, H, I, J>(Action<A, B, C, D, E, F, G, H, I, J> f)
        {
            return new FunctionVoid<A, B, C, D, E, F, G, H, I, J>(f);
        }

        public static Function Make<A, B, C, D, E, F, G, H, I, J, K>(Action<A, B, C, D, E, F, G, H, I, J, K> f)
        {
            return new FunctionVoid<A, B, C, D, E, F, G, H, I, J, K>(f);
        }

        /// <summary>
        /// The Func overloads cover up to three inputs, while the Action overloads above reach
        /// eleven.
        /// </summary>
        public static Function Make<R>(Func<R> f)
        {
            return new FunctionReturn<R>(f);
        }

        public static Function Make<A, R>(Func<A, R> f)
        {
            return new FunctionReturn<A, R>(f);
        }

        public static Function Make<A, B, R>(Func<A, B, R> f)
        {
            return new FunctionReturn<A, B, R>(f);
        }

        public static Function Make<A, B, C, R>(Func<A, B, C, R> f)
        {
            return new FunctionReturn<A, B, C, R>(f);
        }

        /// <summary>
        /// Reads args[i] and converts it through Casts.Cast. An index past the end throws
        /// IndexOutOfRangeException, and a non-enum type with no registered cast fails in the
        /// lookup.
        /// </summary>
        protected T Arg<T>(int i, string[] args)
        {
            return Lib.Core.Process.Detail.Casts.Cast<T>(args[i]);
        }
    }
}
