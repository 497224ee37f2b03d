using System;
using System.Collections.Generic;

namespace Carbon.Core.Collections.Extensions
{
    /// <summary>
    /// Helpers over sequences.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The one element of the sequence; throws InvalidOperationException when it holds none or
        /// more than one.
        /// </summary>
        public static T Single<T>(this IEnumerable<T> source)
        {
            using (IEnumerator<T> enumerator = source.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                {
                    throw new InvalidOperationException("The sequence is empty.");
                }

                T result = enumerator.Current;
                if (enumerator.MoveNext())
                {
                    throw new InvalidOperationException("The sequence holds more than one element.");
                }

                return result;
            }
        }
    }
}
