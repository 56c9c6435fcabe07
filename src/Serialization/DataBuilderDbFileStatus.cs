using System;

namespace Seagull.Data.DataBuilder.Serialization
{
    /// <summary>
    /// Flag enumeration that describes the file name data in a DataBuilder Database file's identifier.
    /// </summary>
    [Flags]
    public enum DataBuilderDbFileStatus
    {
        /// <summary>
        /// An indication that none of the storage state flags are set, should not occur.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// The caller declared that the DataBuilder Database has no data.
        /// </summary>
        Initialized = 1 << 0,

        /// <summary>
        /// The caller declared that the DataBuilder Database is new (and has no data).
        /// </summary>
        New = 1 << 1,

        /// <summary>
        /// The DataBuilder Database is backed by live storage (file system, or remotely).
        /// </summary>
        Connected = 1 << 2,

        /// <summary>
        /// Caller requested that the DataBuilder Database requested to be opened or
        /// that it be saved, is already open (or being saved) by another process.
        /// </summary>
        DatabaseUsedElsewhere = 1 << 3,

        /// <summary>
        /// The file exists (immediately before the DataBuilder Database is opened).
        /// </summary>
        FileExists = 1 << 4,

        /// <summary>
        /// The file exists (immediately before the DataBuilder Database is opened).
        /// </summary>
        FileMapped = 1 << 5,

        /// <summary>
        /// An indication that Windows denied DataBuilder access to the file.
        /// </summary>
        FileAccessDenied = 1 << 6,

        /// <summary>
        /// An indication that the file is open or being saved by another process.
        /// </summary>
        FileUsedElsewhere = 1 << 7,

        /// <summary>
        /// An indication that the Windows denied the the DataBuilder write permissions
        /// to the file, but DataBuilder was able to get read-only permission.
        /// The FileReadOnly flag will also be set if this flag is set.
        /// </summary>
        FileAccessWarning = 1 << 8,

        /// <summary>
        /// Indicates that the database file is a Legacy Emmed file (but not Xml).
        /// </summary>
        FileIsDataBuilder = 1 << 9,

        /// <summary>
        /// Indicates that the database file is a Legacy Emex Xml file.
        /// </summary>
        FileIsDataBuilderXml = 1 << 10,

        /// <summary>
        /// Indicates that the database file is a Legacy Emed or Emex file, and not yet upgraded.
        /// </summary>
        FileIsLegacy = 1 << 11,

        /// <summary>
        /// Indicates that while opening a legacy file, that we managed to find the file at a new location.
        /// </summary>
        FileWasMoved = 1 << 12,

        /// <summary>
        /// Set if the DataBuilder Database was opened Read Only.
        /// </summary>
        FileIsReadOnly = 1 << 13,

        /// <summary>
        /// Mask of flags that indicates an error has occurred.
        /// </summary>
        Error = 15728640
    }
}
