// Stand-in for the outside data client library: a small working replacement written from its
// callers in this library. Only the kind of connection they convert commands for is listed.
namespace Seagull.Data.Core
{
    /// <summary>
    /// The kinds of data connection a command can be converted for.
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// An ADO.NET DataView over an in-memory table: the command becomes a RowFilter, a Sort,
        /// a row count and a distinct flag.
        /// </summary>
        ADONetDataView,
    }
}
