/*
 * Adds a removal-by-predicate method to dictionaries, so entries can be dropped from the same
 * dictionary in place.
 */
namespace HostEssentials;

using System.Collections.Generic;
using System.Linq;

internal static class DictionaryExtensions
{
    // Removes matching entries. The keys are collected first.
    internal static void RemoveWhere<TKey, TValue>(
        this Dictionary<TKey, TValue> dictionary,
        System.Func<KeyValuePair<TKey, TValue>, bool> remove)
    {
        // ToList copies the matching keys first, because removing from a Dictionary while
        // enumerating it throws InvalidOperationException.
        foreach (var key in dictionary.Where(remove).Select(entry => entry.Key).ToList())
            dictionary.Remove(key);
    }
}
