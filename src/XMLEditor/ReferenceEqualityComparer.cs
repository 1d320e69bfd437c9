/*
 * Compares class instances by identity, hashing with the runtime's identity hash so any overridden
 * Equals or GetHashCode is ignored.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace XMLEditor
{
    /// <summary>
    /// 参照で比較する
    /// </summary>
    internal class ReferenceEqualityComparer<T> : IEqualityComparer<T> where T : class
    {
        public bool Equals(T x, T y) => ReferenceEquals(x, y);

        public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
