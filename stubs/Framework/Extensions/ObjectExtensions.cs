// Stand-in for the framework's extension library: a small working replacement written from its
// callers in this library.
using System.Linq;

namespace Seagull.Framework.Extensions
{
    /// <summary>
    /// Extensions on any value.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Tells whether the value equals one of the candidates; strings compare ignoring case.
        /// </summary>
        /// <param name="value">The value to look for.</param>
        /// <param name="candidates">The values to compare with.</param>
        /// <returns>True when one of the candidates equals the value.</returns>
        public static bool In<T>(this T value, params T[] candidates)
        {
            if (value is string text)
            {
                return candidates.Any(c => string.Equals(text, c as string, System.StringComparison.OrdinalIgnoreCase));
            }

            return candidates.Contains(value);
        }
    }
}
