namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Enumerates the states of an embedded database.
    /// </summary>
    public enum EmbeddedDbStatus
    {
        /// <summary>
        /// The embedded database is new.
        /// </summary>
        New,
        /// <summary>
        /// The embedded database is cached.
        /// </summary>
        Cached,
        /// <summary>
        /// The embedded database is connected.
        /// </summary>
        Connected,
        /// <summary>
        /// The embedded database is in an error state.
        /// </summary>
        Error
    }
}
