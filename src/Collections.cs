/*
 * Provides a stable bucket sort: items are grouped by key in a SortedDictionary, and the buckets
 * are then joined in ascending key order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Bitsbolts {
    static class Collections {
        /// <summary>
        /// The input is read fully at call time, but the result is a lazy Concat chain. Items with
        /// equal keys keep their input order, e.g. keys 2,1,2 for a,b,c yield b,a,c. A null key
        /// throws in the SortedDictionary.
        /// </summary>
        internal static IEnumerable<T> CountingSort<T, K>(this IEnumerable<T> input, Func<T, K> key_func) {
            SortedDictionary<K, List<T>> index = new SortedDictionary<K, List<T>>();
            foreach (T item in input) {
                K key = key_func(item);
                if (!index.ContainsKey(key)) {
                    List<T> bucket = new List<T>();
                    bucket.Add(item);
                    index.Add(key, bucket);
                } else {
                    index[key].Add(item);
                }
            }
            IEnumerable<T> sorted = Enumerable.Empty<T>();
            foreach (List<T> bucket in index.Values) {
                sorted = sorted.Concat(bucket);
            }
            return sorted;
        }
    }
}
