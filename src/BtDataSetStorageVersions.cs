namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Enumerates the supported serialization versions for a BtDataSet.
    /// </summary>
    public enum BtDataSetStorageVersions
    {
        /// <summary>
        /// The first version format, introduced in Framework-Sdk 1.0, and also used for Win64EmoveDoc between 1.0 and 2.1.
        /// </summary>
        One = 1,
        /// <summary>
        /// Seagull.Data version, used ONLY in Win64EmoveDoc 3.0 release candidates.
        /// </summary>
        Two = 2,
        /// <summary>
        /// Final version format, which supports efficient file system, remote socket, (aka Interzone) and in memory storage.
        /// </summary>
        Final = 3,
    }
}
