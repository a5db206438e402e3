/*
 * A small set of class references kept in a struct: the first item is stored inline, the next
 * eight go in a list, and beyond that all extra items move to a HashSet using reference equality.
 * Add ignores items already present, and Remap swaps members for their replacements.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JalteTia.Rendering
{
    /// <summary>
    /// As a mutable struct, it must be modified in place through its field; a copy shares the same
    /// _rest collection but holds its own _first.
    /// </summary>
    internal struct ReferenceSet<T> where T : class
    {
        private T _first;
        private object _rest;
        /// <summary>
        /// A first item plus a list of three gives a count of 4.
        /// </summary>
        public readonly int Count =>
            _first is null ? 0 : 1 + (_rest is List<T> list ? list.Count : _rest is HashSet<T> set ? set.Count : 0);
        public void Add(T item)
        {
            if (_first is null)
            {
                _first = item;
                return;
            }
            // On an unconstrained class T, == compares references, so items are distinct only if
            // they are different instances.
            if (_first == item) return;
            switch (_rest)
            {
                case null:
                    _rest = new List<T>(2) { item };
                    break;

                case List<T> list:
                    if (list[^1] == item) return;
                    foreach (var existing in list) if (existing == item) return;
                    // The list stops growing at eight entries. A ninth distinct extra item creates
                    // a set of nine, bringing the total to ten.
                    if (list.Count < 8) list.Add(item);
                    else
                    {
                        var set = new HashSet<T>(list, ReferenceEqualityComparer.Instance) { item };
                        _rest = set;
                    }
                    break;

                case HashSet<T> set:
                    set.Add(item);
                    break;
            }
        }
        public void Clear() { _first = default; _rest = null; }
        /// <summary>
        /// The list is updated in place. The set is rebuilt instead, because its members are hashed
        /// by reference.
        /// </summary>
        public void Remap(Dictionary<T, T> replacements)
        {
            if (_first is null) return;
            if (replacements.TryGetValue(_first, out var replacement)) _first = replacement;
            switch (_rest)
            {
                case List<T> list:
                    for (int i = 0; i < list.Count; i++) if (replacements.TryGetValue(list[i], out var r)) list[i] = r;
                    break;

                case HashSet<T> set:
                    var rebuilt = new HashSet<T>(set.Count, ReferenceEqualityComparer.Instance);
                    foreach (var member in set) rebuilt.Add(replacements.TryGetValue(member, out var r) ? r : member);
                    _rest = rebuilt;
                    break;
            }
        }
        /// <summary>
        /// The first item always comes first, followed by the list in insertion order; items taken
        /// from a set follow in the set's own enumeration order.
        /// </summary>
        public readonly T[] ToArray() => _first is null ? System.Array.Empty<T>() : _rest switch
        {
            List<T> list => [_first, .. CollectionsMarshal.AsSpan(list)],
            HashSet<T> set => [_first, .. set],
            _ => [_first],
        };
    }
}
