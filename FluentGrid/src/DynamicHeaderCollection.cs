/*
 * A list of headers that compares by contents. Two lists are equal when they hold the same headers
 * the same number of times, in any order. The hash is built from the sorted element hashes, so it
 * agrees with that equality. The == and != operators go through object.Equals, which settles null
 * cases and then calls the override.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FluentGrid {
    public class DynamicHeaderCollection : List<DynamicHeader> {
        public DynamicHeaderCollection() {}
        public DynamicHeaderCollection(IEnumerable<DynamicHeader> collection):base(collection){}

        public override bool Equals(object obj) {
            // Any List<DynamicHeader> can be compared, not just this subclass.
            var collection = obj as List<DynamicHeader>;
            if (collection == null) return false;
            if (!ReferenceEquals(this, collection)) {
                if (this.Count() != collection.Count()) return false;
                // Two empty lists are equal once their counts match, so no counting is needed.
                if (this.Count() != 0 && HaveMismatchedElement(this, collection)) return false;
            }
            return true;
        }

        public override int GetHashCode() {
            // Sorting the headers' hashes (0 for null) keeps the result independent of order. For hashes h1
            // and h2 after sorting, the result is (17*23+h1)*23+h2, wrapping on overflow.
            return this.Select(x => x == null ? 0 : x.GetHashCode()).OrderBy(x => x).Aggregate(17, (current, val) => current*23 + val);
        }

        /// <summary>
        /// Collections are compared by value, as Equals compares them.
        /// </summary>
        public static bool operator ==(DynamicHeaderCollection left, DynamicHeaderCollection right)
        {
            // Two nulls are equal and a single null is not; otherwise left.Equals(right) decides.
            return Equals(left, right);
        }

        public static bool operator !=(DynamicHeaderCollection left, DynamicHeaderCollection right)
        {
            return !Equals(left, right);
        }

        /// <summary>
        /// The headers' sums in collection order, separated by " / ".
        /// </summary>
        public string DisplayCalulation(IDictionary<DynamicHeader, double> sums) {
            // A header that is missing from sums throws KeyNotFoundException. The numbers use the
            // current culture; for sums 2 and 3.5 the result is "2 / 3.5".
            return string.Join(" / ", this.Select(x => sums[x]));
        }

        private static bool HaveMismatchedElement(IEnumerable<DynamicHeader> first,
            IEnumerable<DynamicHeader> second) {
            int nullCount1;
            int nullCount2;
            var dictionary1 = GetElementCounts(first, out nullCount1);
            var dictionary2 = GetElementCounts(second, out nullCount2);
            // Checking only the first dictionary's keys is enough. The totals and the null counts
            // already match, so if every key agrees there can be no extra keys in the second. For
            // example, [A,A,B] against [A,B,B] fails on A, which counts 2 against 1.
            if (nullCount1 != nullCount2) return true;
            foreach (var keyValuePair in dictionary1) {
                var num1 = keyValuePair.Value;
                int num2;
                dictionary2.TryGetValue(keyValuePair.Key, out num2);
                if (num1 != num2) return true;
            }
            return false;
        }

        private static Dictionary<DynamicHeader, int> GetElementCounts(IEnumerable<DynamicHeader> enumerable,
            out int nullCount) {
            var dictionary = new Dictionary<DynamicHeader, int>();
            nullCount = 0;
            foreach (var key in enumerable) {
                if (key == null) {
                    ++nullCount;
                }
                else {
                    int num;
                    // For a new key TryGetValue leaves num at 0, so the first occurrence stores 1.
                    dictionary.TryGetValue(key, out num);
                    ++num;
                    dictionary[key] = num;
                }
            }
            return dictionary;
        }
    }
}
