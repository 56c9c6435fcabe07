namespace Seagull.Data.DataBuilder.Serialization
{
    /// <summary>
    /// An enumeration of the various completion states of a database file.
    /// </summary>
    public enum FileStateDetermination
    {
        /// <summary>
        /// Indicates that the file could not be determined.
        /// </summary>
        Failed,

        /// <summary>
        /// Indicates that the file is an empty database file.
        /// </summary>
        Incomplete,

        /// <summary>
        /// Indicates that the file is a complete data file.
        /// </summary>
        Complete
    }
}
