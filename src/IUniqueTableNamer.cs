namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Provides unique table names for each type of table.
    /// </summary>
    public interface IUniqueTableNamer
    {
        /// <summary>
        /// Gets the next unused table name for the given table type.
        /// </summary>
        /// <param name="tableType">The type of table to name.</param>
        /// <returns>The table name.</returns>
        string NextTableName(TableUsageTypes tableType);

        /// <summary>
        /// Reserves a table name so that it is not handed out again.
        /// </summary>
        /// <param name="name">The table name to reserve.</param>
        /// <param name="tableType">The type of the table.</param>
        void ReserveTableName(string name, TableUsageTypes tableType);
    }
}
