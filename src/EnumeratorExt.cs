/*
 * Small LINQ-style helpers: wrapping an enumerator so foreach and LINQ can consume it, finding the
 * index of the first match, and pairing items with their indices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bitsbolts {
    static class EnumeratorExt {
        /// <summary>
        /// The wrapper hands back the same enumerator on every GetEnumerator call, so it can be
        /// walked only once, and a second pass resumes where the first stopped.
        /// </summary>
        internal static IEnumerable<T> Enumerable<T>(this IEnumerator<T> enumerator) {
            return new EnumerableEnumerator<IEnumerator<T>, T>(enumerator);
        }

        internal struct EnumerableEnumerator<E, I> : IEnumerable<I> where E : IEnumerator<I> {
            IEnumerator<I> inner;

            public EnumerableEnumerator(E inner) {
                this.inner = inner;
            }

            IEnumerator IEnumerable.GetEnumerator() {
                return GetEnumerator();
            }
            public IEnumerator<I> GetEnumerator() {
                return inner;
            }
        }

        /// <summary>
        /// Returns the zero-based index of the first matching item, or -1 if none match. It stops
        /// at the match, so later items are never evaluated.
        /// </summary>
        internal static int IndexOf<T>(this IEnumerable<T> enumerator, Func<T, bool> func) {
            int i = 0;
            foreach (T item in enumerator) {
                if (func(item)) {
                    return i;
                }
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Tuples are (index, item); e.g. a,b gives (0,a),(1,b).
        /// </summary>
        internal static IEnumerable<(int, T)> Enumerate<T>(this IEnumerable<T> enumerator) {
            return enumerator.Select((item, index) => (index, item));
        }
    }
}
