namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Type describing the database serializer.
    /// </summary>
    public enum DataBuilderSerializerType
    {
        /// <summary>
        /// Indicates that the serializer is not defined or is new.
        /// </summary>
        Unknown,
        /// <summary>
        /// Indicates that we are using Plain XML which is efficient, modern and human-readable, but will not support SQL queries or updates.
        /// </summary>
        PlainXml,
        /// <summary>
        /// Indicates that we are using XML + SQL Server advance features including full SQL queries, and is recommended for larger data sets.
        /// </summary>
        XmlAndSqlServer
    }
}
