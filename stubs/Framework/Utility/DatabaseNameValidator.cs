// Stand-in for the framework's utility library: a small working replacement written from its
// callers in this library.
using System.Text.RegularExpressions;

namespace Seagull.Framework.Utility
{
    /// <summary>
    /// Checks SQL Server database names.
    /// </summary>
    public static class DatabaseNameValidator
    {
        // A regular identifier: a letter, underscore, at sign or number sign, then letters, digits
        // and the signs @ $ # _, at most 128 characters.
        private static readonly Regex _regularName = new Regex(@"^[\p{L}_@#][\p{L}\p{Nd}@$#_]{0,127}$");

        // A delimited identifier: any characters but a lone closing bracket, inside brackets.
        private static readonly Regex _delimitedName = new Regex(@"^\[(?:[^\]]|\]\]){1,128}\]$");

        /// <summary>
        /// Tells whether the name is a valid database name, plain or in brackets.
        /// </summary>
        /// <param name="databaseName">The name.</param>
        /// <returns>True when the name is valid.</returns>
        public static bool IsValid(string databaseName)
        {
            return !string.IsNullOrWhiteSpace(databaseName) &&
                   (_regularName.IsMatch(databaseName) || _delimitedName.IsMatch(databaseName));
        }
    }
}
