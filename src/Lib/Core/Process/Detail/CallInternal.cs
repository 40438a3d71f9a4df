/*
 * Adapters that run ordinary Action and Func delegates with their arguments given as strings. Each
 * FunctionVoid type holds an Action of matching arity, and each FunctionReturn type holds a Func
 * whose last type parameter is the result. Invoke turns args[0], args[1] and so on into the
 * delegate's parameter types through the base class Arg helper, which uses the Casts registry, and
 * then calls the delegate. FunctionVoid returns null, while FunctionReturn returns the delegate's
 * result as an object.
 */
namespace Lib.Core.Process.Detail
{
    using System;

    /// <summary>
    /// The zero-argument case never reads args, so an empty or null array works here.
    /// </summary>
    public class FunctionVoid : Function
    {
        private System.Action mFunc;

        public FunctionVoid(System.Action func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            this.mFunc();
            return null;
        }
    }

    /// <summary>
    /// Converts args[0] to A before the call. Strings beyond the first are ignored, and an empty
    /// array makes the indexing throw before the delegate runs.
    /// </summary>
    public class FunctionVoid<A> : Function
    {
        private Action<A> mFunc;

        public FunctionVoid(Action<A> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            this.mFunc(arg);
            return null;
        }
    }

    /// <summary>
    /// Index i of args always feeds the i-th type parameter, so args must hold at least two
    /// strings.
    /// </summary>
    public class FunctionVoid<A, B> : Function
    {
        private Action<A, B> mFunc;

        public FunctionVoid(Action<A, B> func)
        {
            this.mFunc = func;
        }

        /// <summary>
        /// Arguments are converted left to right, so a string that cannot be parsed as A stops
        /// Invoke before B is read and before the delegate runs. For example, with A as int and B
        /// as float, {"3", "1.5"} gives a call with 3 and 1.5f.
        /// </summary>
        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            this.mFunc(arg, bArg);
            return null;
        }
    }

    public class FunctionVoid<A, B, C> : Function
    {
        private Action<A, B, C> mFunc;

        public FunctionVoid(Action<A, B, C> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            this.mFunc(arg, bArg, cArg);
            return null;
        }
    }

    /// <summary>
    /// Same positional pattern as the smaller arities, with four strings needed, args[0] to
    /// args[3].
    /// </summary>
    public class FunctionVoid<A, B, C, D> : Function
    {
        private Action<A, B, C, D> mFunc;

        public FunctionVoid(Action<A, B, C, D> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            D dArg = base.Arg<D>(3, args);
            this.mFunc(arg, bArg, cArg, dArg);
            return null;
        }
    }

    public class FunctionVoid<A, B, C, D, E> : Function
    {
        private Action<A, B, C, D, E> mFunc;

        public FunctionVoid(Action<A, B, C, D, E> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            D dArg = base.Arg<D>(3, args);
            E eArg = base.Arg<E>(4, args);
            this.mFunc(arg, bArg, cArg, dArg, eArg);
            return null;
        }
    }

    public class FunctionVoid<A, B, C, D, E, F> : Function
    {
        private Action<A, B, C, D, E, F> mFunc;

        public FunctionVoid(Action<A, B, C, D, E, F> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            D dArg = base.Arg<D>(3, args);
            E eArg = base.Arg<E>(4, args);
            F fArg = base.Arg<F>(5, args);
            this.mFunc(arg, bArg, cArg, dArg, eArg, fArg);
            return null;
        }
    }

    /// <summary>
    /// Arg positions 0 to 6 line up with type parameters A to G, so reordering these conversions
    /// would feed the wrong strings to the wrong parameters.
    /// </summary>
    public class FunctionVoid<A, B, C, D, E, F, G> : Function
    {
        private Action<A, B, C, D, E, F, G> mFunc;

        public FunctionVoid(Action<A, B, C, D, E, F, G> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            D dArg = base.Arg<D>(3, args);
            E eArg = base.Arg<E>(4, args);
            F fArg = base.Arg<F>(5, args);
            G gArg = base.Arg<G>(6, args);
            this.mFunc(arg, bArg, cArg, dArg, eArg, fArg, gArg);
            return null;
        }
    }

    public class FunctionVoid<A, B, C, D, E, F, G, H> : Function
    {
        private Action<A, B, C, D, E, F, G, H> mFunc;

        public FunctionVoid(Action<A, B, C, D, E, F, G, H> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            D dArg = base.Arg<D>(3, args);
            E eArg = base.Arg<E>(4, args);
            F fArg = base.Arg<F>(5, args);
            G gArg = base.Arg<G>(6, args);
            H hArg = base.Arg<H>(7, args);
            this.mFunc(arg, bArg, cArg, dArg, eArg, fArg, gArg, hArg);
            return null;
        }
    }

    /// <summary>
    /// From here on the locals for I, J and K drop the Arg suffix, but they are converted and
    /// passed in the same positional way.
    /// </summary>
    public class FunctionVoid<A, B, C, D, E, F, G, H, I> : Function
    {
        private Action<A, B, C, D, E, F, G, H, I> mFunc;

        public FunctionVoid(Action<A, B, C, D, E, F, G, H, I> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            D dArg = base.Arg<D>(3, args);
            E eArg = base.Arg<E>(4, args);
            F fArg = base.Arg<F>(5, args);
            G gArg = base.Arg<G>(6, args);
            H hArg = base.Arg<H>(7, args);
            I i = base.Arg<I>(8, args);
            this.mFunc(arg, bArg, cArg, dArg, eArg, fArg, gArg, hArg, i);
            return null;
        }
    }

    public class FunctionVoid<A, B, C, D, E, F, G, H, I, J> : Function
    {
        private Action<A, B, C, D, E, F, G, H, I, J> mFunc;

        public FunctionVoid(Action<A, B, C, D, E, F, G, H, I, J> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            D dArg = base.Arg<D>(3, args);
            E eArg = base.Arg<E>(4, args);
            F fArg = base.Arg<F>(5, args);
            G gArg = base.Arg<G>(6, args);
            H hArg = base.Arg<H>(7, args);
            I i = base.Arg<I>(8, args);
            J j = base.Arg<J>(9, args);
            this.mFunc(arg, bArg, cArg, dArg, eArg, fArg, gArg, hArg, i, j);
            return null;
        }
    }

    /// <summary>
    /// Largest Action arity in this group, so eleven strings, args[0] to args[10], are required.
    /// </summary>
    public class FunctionVoid<A, B, C, D, E, F, G, H, I, J, K> : Function
    {
        private Action<A, B, C, D, E, F, G, H, I, J, K> mFunc;

        public FunctionVoid(Action<A, B, C, D, E, F, G, H, I, J, K> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            D dArg = base.Arg<D>(3, args);
            E eArg = base.Arg<E>(4, args);
            F fArg = base.Arg<F>(5, args);
            G gArg = base.Arg<G>(6, args);
            H hArg = base.Arg<H>(7, args);
            I i = base.Arg<I>(8, args);
            J j = base.Arg<J>(9, args);
            K k = base.Arg<K>(10, args);
            this.mFunc(arg, bArg, cArg, dArg, eArg, fArg, gArg, hArg, i, j, k);
            return null;
        }
    }

    /// <summary>
    /// Func-based adapters return what the delegate produces. Because Invoke returns object, a
    /// value-type result is boxed.
    /// </summary>
    public class FunctionReturn<R> : Function
    {
        private Func<R> mFunc;

        public FunctionReturn(Func<R> func)
        {
            this.mFunc = func;
        }

        /// <summary>
        /// No argument is read here, so the length of the array does not matter.
        /// </summary>
        public override object Invoke(string[] args)
        {
            return this.mFunc();
        }
    }

    /// <summary>
    /// The result type R is the last type parameter, as in Func, and it is not converted. Only the
    /// inputs are parsed from strings.
    /// </summary>
    public class FunctionReturn<A, R> : Function
    {
        private Func<A, R> mFunc;

        public FunctionReturn(Func<A, R> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            return this.mFunc(arg);
        }
    }

    public class FunctionReturn<A, B, R> : Function
    {
        private Func<A, B, R> mFunc;

        public FunctionReturn(Func<A, B, R> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            return this.mFunc(arg, bArg);
        }
    }

    /// <summary>
    /// Takes three inputs from args[0] to args[2]. A null result from the delegate is passed
    /// through unchanged as the returned object.
    /// </summary>
    public class FunctionReturn<A, B, C, R> : Function
    {
        private Func<A, B, C, R> mFunc;

        public FunctionReturn(Func<A, B, C, R> func)
        {
            this.mFunc = func;
        }

        public override object Invoke(string[] args)
        {
            A arg = base.Arg<A>(0, args);
            B bArg = base.Arg<B>(1, args);
            C cArg = base.Arg<C>(2, args);
            return this.mFunc(arg, bArg, cArg);
        }
    }
}
