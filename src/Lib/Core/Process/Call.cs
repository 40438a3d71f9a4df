/*
 * Wraps a delegate together with arguments bound up front, so it can be run later through Process
 * and can be asked whether its target is gone. Call binds every argument. Call<A> binds all but
 * the first, which Process supplies at call time. Each Make overload only picks the Detail type
 * for its arity and hands over the delegate and values. ShouldCall is the shared liveness test,
 * and the Call<A> version forwards to it.
 */
using System;

namespace Lib.Core.Process
{
    public abstract class Call : TaldevexObject
    {
        public abstract void Process();

        public abstract bool IsCallbackTargetDisposed();

        protected Call()
        {
        }

        public static Call Make(Delegate fun)
        {
            return new Detail.Call0(fun);
        }

        public static Call Make<A>(Delegate<A> fun, A a)
        {
            return new Detail.Call1<A>(fun, a);
        }

        public static Call Make<A, B>(Delegate<A, B> fun, A a, B b)
        {
            return new Detail.Call2<A, B>(fun, a, b);
        }

        public static Call Make<A, B, C>(Delegate<A, B, C> fun, A a, B b, C c)
        {
            return new Detail.Call3<A, B, C>(fun, a, b, c);
        }

        public static Call Make<A, B, C, D>(Delegate<A, B, C, D> fun, A a, B b, C c, D d)
        {
            return new Detail.Call4<A, B, C, D>(fun, a, b, c, d);
        }

        public static Call Make<A, B, C, D, E>(Delegate<A, B, C, D, E> fun, A a, B b, C c, D d, E e)
        {
            return new Detail.Call5<A, B, C, D, E>(fun, a, b, c, d, e);
        }

        public static Call Make<A, B, C, D, E, F>(Delegate<A, B, C, D, E, F> fun, A a, B b, C c, D d, E e, F f)
        {
            return new Detail.Call6<A, B, C, D, E, F>(fun, a, b, c, d, e, f);
        }

        /// <summary>
        /// Returns false only for a destroyed Unity object, an IDestroyable whose IsDestroyed is
        /// true, or a Disposable whose IsDisposed is true. Anything else returns true, including a
        /// null target, because neither the type test nor the casts match null.
        /// </summary>
        public static bool ShouldCall(object target)
        {
            // The cast is needed so Unity's overloaded equality runs, and that equality reports a
            // destroyed object as null even though the reference itself is not null.
            if (target is UnityEngine.Object && ((UnityEngine.Object) target) == null)
            {
                return false;
            }
            // The checks run in this order, so an object that is both IDestroyable and Disposable
            // is judged only by IsDestroyed.
            Lib.Engine.Components.IDestroyable destroyable = target as Lib.Engine.Components.IDestroyable;
            if (destroyable != null)
            {
                return !destroyable.IsDestroyed();
            }
            Disposable disposable = target as Disposable;
            if (disposable != null)
            {
                return !disposable.IsDisposed;
            }
            return true;
        }
    }

    public abstract class Call<A> : TaldevexObject
    {
        public abstract void Process(A a);

        public abstract bool IsCallbackTargetDisposed();

        protected Call()
        {
        }

        public static Call<A> Make(Delegate<A> fun)
        {
            return new Detail.Call10<A>(fun);
        }

        /// <summary>
        /// Binds the trailing arguments here, while the first argument, of type A, comes from the
        /// later Process(A) call.
        /// </summary>
        public static Call<A> Make<B>(Delegate<A, B> fun, B b)
        {
            return new Detail.Call11<A, B>(fun, b);
        }

        public static Call<A> Make<B, C>(Delegate<A, B, C> fun, B b, C c)
        {
            return new Detail.Call12<A, B, C>(fun, b, c);
        }

        public static Call<A> Make<B, C, D>(Delegate<A, B, C, D> fun, B b, C c, D d)
        {
            return new Detail.Call13<A, B, C, D>(fun, b, c, d);
        }

        public static Call<A> Make<B, C, D, E>(Delegate<A, B, C, D, E> fun, B b, C c, D d, E e)
        {
            return new Detail.Call14<A, B, C, D, E>(fun, b, c, d, e);
        }

        public static Call<A> Make<B, C, D, E, F>(Delegate<A, B, C, D, E, F> fun, B b, C c, D d, E e, F f)
        {
            return new Detail.Call15<A, B, C, D, E, F>(fun, b, c, d, e, f);
        }

        public static Call<A> Make<B, C, D, E, F, G>(Delegate<A, B, C, D, E, F, G> fun, B b, C c, D d, E e, F f, G g)
        {
            return new Detail.Call16<A, B, C, D, E, F, G>(fun, b, c, d, e, f, g);
        }

        public static bool ShouldCall(object target)
        {
            return Call.ShouldCall(target);
        }
    }
}
