using System;
using System.Collections.Generic;
using System.Linq;

namespace TalteNo.Core.CSharp
{
    /// <summary>
    /// Builds <see cref="ImmutableArray{T}"/> values and looks up their elements.
    /// </summary>
    public static class ImmutableArrayExtensions
    {
        public static ImmutableArray<T> AsImmutable<T>(this IEnumerable<T> @this)
        {
            return new ImmutableArray<T>(@this.ToArray());
        }

        /// <summary>
        /// The first element that matches, or null when none does.
        /// </summary>
        public static T? FirstOrNull<T>(this IEnumerable<T> @this, Func<T, bool> predicate) where T : struct
        {
            foreach (T item in @this)
            {
                if (predicate(item))
                {
                    return item;
                }
            }

            return null;
        }
    }
}
