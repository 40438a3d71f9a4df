/*
 * Gives objects a disposed flag and offers static helpers that dispose or destroy what a variable
 * holds. The ref overloads then null the caller's field or local, so a second call on the same
 * variable does nothing. The GameObject helpers use Unity's Object.Destroy instead of IDisposable.
 */
namespace Lib.Core.Process
{
    using System;
    using System.Collections.Generic;

    public class Disposable : TaldevexObject, IDisposable
    {
        private bool mDisposed;

        public Disposable()
        {
        }

        public virtual bool IsDisposed
        {
            get
            {
                return this.mDisposed;
            }
        }

        /// <summary>
        /// Only sets the flag that IsDisposed and Call.ShouldCall read. An override must call this
        /// base version for IsDisposed to report true, unless IsDisposed is also overridden.
        /// </summary>
        public virtual void Dispose()
        {
            this.mDisposed = true;
        }

        public static void SafeDispose<T>(ref T obj) where T : class, IDisposable
        {
            if (obj != null)
            {
                obj.Dispose();
                obj = default(T);
            }
        }

        /// <summary>
        /// Disposes each non-null element and then nulls the array reference. The elements
        /// themselves stay in the array.
        /// </summary>
        public static void SafeDispose<T>(ref T[] objArr) where T : class, IDisposable
        {
            if (objArr != null)
            {
                int length = objArr.Length;
                for (int i = 0; i < length; i++)
                {
                    T local = objArr[i];
                    if (local != null)
                    {
                        local.Dispose();
                    }
                }
                objArr = null;
            }
        }

        public static void SafeDispose<T>(ref List<T> objArr) where T : class, IDisposable
        {
            if (objArr != null)
            {
                int count = objArr.Count;
                for (int i = 0; i < count; i++)
                {
                    T local = objArr[i];
                    if (local != null)
                    {
                        local.Dispose();
                    }
                }
                objArr = null;
            }
        }

        public static void SafeDispose(ref UnityEngine.GameObject obj)
        {
            // Unity's overloaded comparison treats an already destroyed object as null, so that
            // object is skipped here.
            if (obj != null)
            {
                UnityEngine.Object.Destroy(obj);
                obj = null;
            }
        }

        public static void SafeDisposeGameObject(ref UnityEngine.GameObject obj)
        {
            if (obj != null)
            {
                UnityEngine.Object.Destroy(obj);
                obj = null;
            }
        }

        /// <summary>
        /// Destroys the whole GameObject the component sits on, not just the component.
        /// </summary>
        public static void SafeDisposeGameObject<T>(ref T obj) where T : UnityEngine.MonoBehaviour
        {
            if (obj != null)
            {
                UnityEngine.Object.Destroy(obj.gameObject);
                obj = default(T);
            }
        }

        /// <summary>
        /// Takes the list by value, so it cannot null the caller's reference. It empties the same
        /// list instance instead, which leaves the list ready for reuse.
        /// </summary>
        public static void SafeDisposeAndClear<T>(List<T> objArr) where T : class, IDisposable
        {
            if (objArr != null)
            {
                int count = objArr.Count;
                for (int i = 0; i < count; i++)
                {
                    T local = objArr[i];
                    if (local != null)
                    {
                        local.Dispose();
                    }
                }
                objArr.Clear();
            }
        }
    }
}
