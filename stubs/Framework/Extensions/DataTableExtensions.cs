// Stand-in for the framework's extension library: a small working replacement written from its
// callers in this library.
using System;
using System.Data;
using System.Linq;

namespace Seagull.Framework.Extensions
{
    /// <summary>
    /// Extensions on data tables.
    /// </summary>
    public static class DataTableExtensions
    {
        /// <summary>
        /// Gets the highest ordinal of the columns that match the predicate, or -1 when none does.
        /// </summary>
        public static int MaxOrdinal(this DataTable table, Func<DataColumn, bool> predicate)
        {
            return table.Columns.Cast<DataColumn>().Where(predicate).Select(c => c.Ordinal).DefaultIfEmpty(-1).Max();
        }
    }
}
