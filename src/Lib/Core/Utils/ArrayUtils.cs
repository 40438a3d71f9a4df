/*
 * Concatenates two arrays into a new one. When either array is empty, the other input array itself
 * is returned, so the result can share storage with an input.
 */
using System;

namespace Lib.Core.Utils
{
    public static class ArrayUtils
    {
        public static T[] Join<T>(T[] array1, T[] array2)
        {
            if (array1.Length == 0)
                return array2;
            
            if (array2.Length == 0)
                return array1;

            T[] lReturn = new T[array1.Length+array2.Length];
            Array.Copy(array1, 0, lReturn, 0, array1.Length);
            Array.Copy(array2, 0, lReturn, array1.Length, array2.Length);

            return lReturn;
        }
    }
}
