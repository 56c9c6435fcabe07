namespace Seagull.Data.DataBuilder.Serialization
{
    /// <summary>
    /// Indicates the type of operation that is being performed on a database file.
    /// </summary>
    public enum OperationType
    {
        /// <summary>
        /// The database is being opened.
        /// </summary>
        Open,
        /// <summary>
        /// The database is being saved to the same file.
        /// </summary>
        Save,
        /// <summary>
        /// The database is being saved to a different file.
        /// </summary>
        SaveAs,
        /// <summary>
        /// The database is being operated upon, but its purpose is not known or is not determinable.
        /// </summary>
        Unknown
    }
}
