// Stand-in for the framework's extension library: a small working replacement written from its
// callers in this library.
using System.Collections.Generic;
using System.Linq;

namespace Seagull.Framework.Extensions
{
    /// <summary>
    /// Lookups in both directions of a dictionary.
    /// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Gets the value of a key, or the default value when the key is absent.
        /// </summary>
        public static TValue ValueOf<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            return dictionary.TryGetValue(key, out TValue value) ? value : default(TValue);
        }

        /// <summary>
        /// Gets the first key that holds the value, or the default key when no key does.
        /// </summary>
        public static TKey KeyOf<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TValue value)
        {
            return dictionary.Where(pair => EqualityComparer<TValue>.Default.Equals(pair.Value, value))
                             .Select(pair => pair.Key)
                             .FirstOrDefault();
        }
    }
}
