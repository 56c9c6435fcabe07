using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Seagull.Data.DataBuilder.Serialization;

namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Common interface for all modern DataBuilder Database serializers.
    /// To add a new serializer, create a new class that implements this interface.
    /// Then modify Win64EmxUtilities.CreateDataBuilderDatabaseSerializer to 
    /// create and return the appropriate serializer based on user settings. The
    /// serializers can use private methods to implement each method of the
    /// interface, since the Win6EMxUtilities object will refer to it only
    /// by the IDataBuilderSerializer type - so it is useful to treat each instance as a
    /// singleton. Always use factory methods for instancing it.
    /// </summary>
    public interface IDataBuilderDatabaseSerializer :IDisposable
    {
        /// <summary>
        /// The type of serializer being used.
        /// </summary>
        DataBuilderSerializerType SerializerType { get; }

        /// <summary>
        /// The indicator of where a given database is stored - or not yet stored.
        /// </summary>
        DataBuilderDatabaseLocation DatabaseLocation { get; set; }
        
        /// <summary>
        /// The user-visible base name of the database (no path and no extension).
        /// </summary>
        string DatabaseName { get; }
        
        /// <summary>
        /// If the database is stored in a file system file, the user-visible
        /// full file name (no path).
        /// </summary>
        string FileSystemFileName { get; set; }
        
        /// <summary>
        /// If the database is stored in a file system file, the absolute path to
        /// and including the file system file.
        /// </summary>
        string PathToDatabaseFile { get; set; }
        
        /// <summary>
        /// Gets a stream that represents the open database file.
        /// </summary>
        Stream PersistentStream { get; }

        /// <summary>
        /// If the database is stored remotely, then indicates the connection is stable.
        /// </summary>
        bool IsConnectedToServer { get; }

        /// <summary>
        /// Indicates whether the file is a legacy version formatted file.
        /// </summary>
        bool IsLegacyFormatDatabase { get; }

        /// <summary>
        /// Indicates whether the file is read-only.
        /// </summary>
        bool IsReadOnlyDatabase { get; }

        /// <summary>
        /// Indicates whether the open was able to discover that given file or
        /// server identity had moved from where we asked to where it was found.
        /// If True, the application should issue a notice to the user.
        /// It may be difficult to unravel the root cause.
        /// </summary>
        bool WasFileMoved { get; }

        #region open and close
        /// <summary>
        /// Opens for reading from the database or returns false and sets DatabaseLocation to None on any error.
        /// </summary>
        /// <param name="location">File or Internet location from which to open.</param>
        /// <param name="exclusive">Defines whether to open the database exlusively. In some embedded databases this will lock the file to prevent opening simultaneously.</param>
        /// <returns>True for success. False otherise, with an error message asserted.</returns>
        bool OpenInput(DataBuilderDatabaseLocation location, bool exclusive);
        
        /// <summary>
        /// Opens for writing into the database or returns false and sets DatabaseLocation to None on any error.
        /// </summary>
        /// <param name="location">File or Internet location from which to write.</param>
        /// <param name="isSaveAs">True if this open is required as a step in a SaveAs operation.</param>
        /// <returns>True for success. False otherise, with an error message asserted.</returns>
        bool OpenOutput(DataBuilderDatabaseLocation location, bool isSaveAs);

        /// <summary>
        /// Attaches to a given open I/O stream, to load a database from the stream, or for the stream
        /// to be used as the backing storage of the database.
        /// </summary>
        /// <param name="toAttach">The stream to attach to.</param>
        /// <returns>True for success. False otherwise, with an error message asserted.</returns>
        bool AttachStream(Stream toAttach);
        
        /// <summary>
        /// Close any open files or connections.
        /// </summary>
        void Close();
        #endregion

        #region Load and store

        /// <summary>
        /// Enumerates all the user-defined tables in the database.
        /// </summary>
        /// <returns>
        /// A list of string identifying the tables user as defined when <see cref="BtDataSet"/> was stored. If no so user-defined
        /// tables are found, an empty list context is returned. Do not return any internal framework table names in this list.
        /// </returns>
        List<Tuple<string, TableUsageTypes>> ListTables();
        
        /// <summary>
        /// Loads all of the table metadata and data into an already constructed (but empty) BtDataSet.
        /// </summary>
        /// <param name="inputDataSet">The non-<c>null</c> BtDataSet object to load into.</param>
        /// <returns><c>true</c> for success. <c>false</c> otherwise, with an error message asserted.</returns>
        bool Load(BtDataSet inputDataSet);

        /// <summary>
        /// Loads just table metadata into an already constructed (by BtDataSet) BtDataSet with a default name.
        /// </summary>
        /// <param name="inputDataSet">The non-<c>null</c> BtDataSet object to load into.</param>
        /// <returns><c>true</c> for success. <c>false</c> otherwise, with an error message asserted.</returns>
        bool LoadSchema(BtDataSet inputDataSet);

        /// <summary>
        /// Loads a count of a given type tables into an already constructed (by BtDataSet) BtDataSet with a default name.
        /// </summary>
        /// <param name="inputDataSet">The non-<c>null</c> BtDataSet object to load into.</param>
        /// <param name="tableType">Identifies the type of table to load.</param>
        /// <returns><c>true</c> for success. <c>false</c> otherwise, with an error message asserted.</returns>
        bool LoadTables(BtDataSet inputDataSet, TableUsageTypes tableType);

        /// <summary>
        /// Loads only table data, with Primary Key information included.
        /// </summary>
        /// <param name="tableName">Name of the table to load the data from.</param>
        /// <returns>True for success, False for failure.</returns>
        DataTable LoadTableData(string tableName);

        /// <summary>
        /// Stores all of the table metadata and data.
        /// </summary>
        /// <param name="outputDataSet"></param>
        /// <param name="tableStateCurator"></param>
        /// <returns><c>true</c> for success. <c>false</c> otherwise, with an error message asserted.</returns>
        bool Store(BtDataSet outputDataSet, DbTableStateCurator tableStateCurator);
        #endregion

        /// <summary>
        /// Gets the underlying <see cref="DataBuilderDatabaseFile"/> of this DataBuilder instance.
        /// </summary>
        /// <returns>The <see cref="DataBuilderDatabaseFile"/>, or null if the DataBuilder is not associated with a
        /// disk file.</returns>
        DataBuilderDatabaseFile GetFile();
    }
}
