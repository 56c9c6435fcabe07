using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Seagull.Framework.Logging;
using Seagull.Framework.Utility;
using Seagull.Data.DataBuilder.Properties;
using Seagull.Data.DataBuilder.Serialization;

namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Base class for an open database.
    /// </summary>
    public class DataBuilderDatabaseModel : IUniqueTableNamer, IDisposable
    {
        #region Properties
        
        #region Initialized to null in ctor
        /// <summary>
        /// The primary data interface for interrogating the database to enumerate tables, views, and storage procedures.
        /// </summary>
        /// <remarks>
        /// Created as part of the initialization.
        /// </remarks>
        public BtDataSetAdapter Adapter
        {
            get;
            protected set;
        }
        #endregion Initialized to null in ctor

        #region Initialized to false in ctor
        /// <summary>
        /// True if the database cannot be edited. Can be set from the file contents or by the app.
        /// </summary>
        public bool IsReadOnly { get; protected set; }

        // True if loaded from a pre-v10.x .cbd file.
        // This value will not be serialized.
        // File must be converted to current supported format as soon as it loaded.
        public bool IsLegacyFile { get; protected set; }
        #endregion Initialized to false in ctor


        /// <summary>
        /// The database name. 
        /// </summary>
        public string DatabaseName { get { return _databaseLocation.DatabaseName; } }

        /// <summary>
        /// The short file name plus the file extension.
        /// </summary>
        public string DatabaseFilePath { get { return _databaseLocation.PathToFile; } }

        /// <summary>
        /// The name that can be used to open a file stream.
        /// </summary>
        public string FileSystemFileName { get { return _databaseLocation.FileSystemFileName; } }

        /// <summary>
        /// The underlying container for the literal database records.
        /// </summary>
        /// <remarks>
        /// Can be a formal DataSet or an extended object with additional properties.
        /// For a flexible relational storage, this will always be BtDataSet, a simple derivation of DataSet.
        /// </remarks>
        public BtDataSet DataSource { get { return Adapter == null ? null : Adapter.DataSource; } }

        /// <summary>
        /// True if the database has no tables or no tables with any rows.
        /// </summary>
        public bool IsEmpty { get { return (Adapter == null) ? false : Adapter.IsDataSourceEmpty; } }

        /// <summary>
        /// True if the database has been modified since the file was loaded.
        /// </summary>
        public bool IsModified
        {
            // A pending editor change counts as modified even when the adapter reports no change.
            get { return IsEditorPreModified ? true : Adapter == null ? false : Adapter.IsDataSourceModified; }
        }

        #region Modified to false after reset
        /// <summary>
        ///  True if the database has been modified but not reset as changed.
        /// </summary>
        public bool IsEditorPreModified { get; set; }
        #endregion Initialized to false after reset

        /// <summary>
        /// Indicates whether the database is loaded into memory yet.
        /// </summary>
        public bool IsLoaded
        {
            // A new, never-saved database counts as loaded because there is no file to read from.
            get { return IsNew ? true : (Adapter == null ? false : Adapter.IsLoaded); }
        }

        /// <summary>
        /// Indicates whether the database schema is loaded into memory yet.
        /// </summary>
        public bool IsSchemaLoaded
        {
            get { return Adapter == null ? false : Adapter.IsSchemaLoaded; }
        }

        /// <summary>
        /// True if the database was never saved.
        /// </summary>
        /// <remarks>
        /// Table can not be created until a file is assigned to the database. Once a file is created it is no longer considered new.
        /// </remarks>
        public bool IsNew { get { return _databaseLocation.IsNew; } }

        /// <summary>
        /// True if database is not new but instead a cached copy of the currently formatted table for editing.
        /// </summary>
        public bool IsEmbedded { get { return _isEditingCachedDataSet; } }

        /// <summary>
        /// True if there is a table to paste.
        /// </summary>
        public bool CanPasteTableFromClipboard
        {
            get
            {
                if (IsReadOnly || (Adapter == null))
                    { return false; }

                return Adapter.CanPasteFromClipboard();
            }
        }
        #endregion Properties

        #region Aggregates

        /// <summary>
        /// Each namer produces its resource prefix followed by a serial number. The arguments 1 and
        /// 64 are passed as they stand to SerialNamer.
        /// </summary>
        protected SerialNamer _userTableNamer = new SerialNamer(Resources.TableText, "{0}{1}", 1, 64);
        protected SerialNamer _pictureTableNamer = new SerialNamer(Resources.PictureLibraryText, "{0}{1}", 1, 64);
        protected SerialNamer _textTableNamer = new SerialNamer(Resources.StringLibraryText, "{0}{1}", 1, 64);

        protected static Log _logger = new Log();

        // Members 
        private DataBuilderDatabaseLocation _databaseLocation;
        private bool _isEditingCachedDataSet;
        private bool _isDisposed = false;
        #endregion Aggregates

        #region Construction

        /// <summary>
        /// Initializes a new instance of the DataBuilderDatabaseModel class for an existing database file.
        /// </summary>
        /// <param name="fileOrDatabaseName">The name of the file or database name.</param>
        /// <param name="dataSet">The typed dataset container.</param>
        public DataBuilderDatabaseModel(string fileOrDatabaseName, BtDataSet dataSet) : this()
        {
            // On invalid input the instance is left with a null Adapter and an unparsed location.
            // Members that check Adapter for null then report false, while the others throw.
            if ((DataBuilderDatabaseService.Instance.CurrentOwnerId == IntPtr.Zero)
                    || string.IsNullOrWhiteSpace(fileOrDatabaseName)
                    || (dataSet == null))
            {
                _logger.Assert(false, "invalid parameter");

                return;
            }

            // Marks this instance as an editable copy of a cached dataset. Store then writes back
            // through the service cache instead of to a file.
            _isEditingCachedDataSet = true;
            // Works on a copy, so edits do not reach the caller's dataset until Store pushes them.
            Adapter = new BtDataSetAdapter(dataSet.Copy() as BtDataSet);
            // Names must be reserved before new ones are generated so they cannot collide with
            // tables already in the copied dataset.
            ReserveInUseTableNames();
            _databaseLocation.ParseName(fileOrDatabaseName, false, true);
        }

        /// <summary>
        /// Initializes a new instance of the DataBuilderDatabaseModel class for a new file or an existing file.
        /// </summary>
        /// <param name="isNew">True if the specified file is new, false if it exists.</param>
        /// <param name="fileOrDatabaseName">The name of the file or database name.</param>
        public DataBuilderDatabaseModel(bool isNew, string fileOrDatabaseName) : this()
        {
            // New - Create empty container - no tables loaded yet
            Adapter = new BtDataSetAdapter(new BtDataSet());
            // Unlike the cached constructor, names are not reserved here. For an existing file
            // they are reserved once Load or LoadTable succeeds.
            _databaseLocation.ParseName(fileOrDatabaseName, isNew, true);
        }

        /// <summary>
        /// Initializes a new instance of the DataBuilderDatabaseModel class.
        /// </summary>
        protected DataBuilderDatabaseModel()
        {
            // Every constructor chains here, so _databaseLocation is never null and the name
            // properties can read it without checks.
            _databaseLocation = DataBuilderDatabaseLocation.CreateNewDatabaseLocation();
        }
        #endregion Construction

        #region Methods

        /// <summary>
        /// Is the data set home to this table name.
        /// </summary>
        /// <param name="tableName">The actual name of the table in the database as assigned automatically or by the user.</param>
        /// <returns>Returns whether named table exists in collection.</returns>
        public bool ContainsTable(string tableName)
        {
            // Returns false for a blank name or a missing adapter instead of throwing.
            return string.IsNullOrWhiteSpace(tableName) ? false : Adapter == null ? false : Adapter.ContainsTable(tableName);
        }

        /// <summary>
        /// Copy a table to the clipboard such that it can be pasted into another database.
        /// </summary>
        /// <param name="tableName">The table name to copy to the clipboard.</param>
        public void CopyTableToClipboard(string tableName)
        {
            Adapter.CopyToClipboard(tableName);
        }

        /// <summary>
        /// Create a table with core fields and other fields as needed per usage type.
        /// </summary>
        /// <param name="tableName">The name of the table to create.</param>
        /// <param name="tableType">The usage type. For explicit image and text tables.</param>
        /// <returns>Returns true on success, false on failure.</returns>
        public bool CreatePredefinedTable(string tableName, TableUsageTypes tableType)
        {
            if (string.IsNullOrWhiteSpace(tableName))
            {
                _logger.Assert(false, "Invalid parameter");

                return false;
            }

            // Unlike ContainsTable, this dereferences Adapter directly, so it requires a
            // constructed adapter.
            if (Adapter.ContainsTable(tableName))
            {
                _logger.Assert(false, "Table: {0} already exists.", tableName);

                return false;
            }

            DataTable newTable = null;

            // Add specific data elements authored in different places.
            switch (tableType)
            {
                case TableUsageTypes.Picture:
                case TableUsageTypes.PictureTranslations:
                    // PictureTranslations gets the same image layout as Picture. Likewise
                    // TextTranslations matches TextStrings below.
                    newTable = Adapter.CreateImageTable(tableName);
                    break;
                case TableUsageTypes.TextStrings:
                case TableUsageTypes.TextTranslations:
                    newTable = Adapter.CreateTextTable(tableName);
                    break;
                default:
                    _logger.Assert(false, "Invalid Table Type");
                    break;
            }

            // An unsupported usage type returns false here, because no table was created. A created
            // table takes the usage type asked for, so a translation table keeps its own type.
            return (newTable != null) && Adapter.SetTableProperty(tableName, BtDataSet.TableUsageTypeColumn, tableType);
        }

        /// <summary>
        /// Free the table name so that it may be reused.
        /// </summary>
        /// <param name="tableName">The name of the table.</param>
        /// <param name="tableType">The usage type.</param>
        public void FreeTableName(string tableName, TableUsageTypes tableType)
        {
            // The name is freed from the namer matching the type first, and then from the others
            // in turn. This covers a name reserved under a different type.
            switch (tableType)
            {
                // Unknown types, including PictureTranslations, are handled like User here.
                // ReserveTableName instead files PictureTranslations under the picture namer.
                default:
                case TableUsageTypes.User:
                    if (!_userTableNamer.FreeName(tableName))
                    {
                        if (!_textTableNamer.FreeName(tableName))
                        {
                            _pictureTableNamer.FreeName(tableName);
                        }
                    }
                    break;

                case TableUsageTypes.Picture:
                    if (!_pictureTableNamer.FreeName(tableName))
                    {
                        if (!_textTableNamer.FreeName(tableName))
                        {
                            _userTableNamer.FreeName(tableName);
                        }
                    }
                    break;

                case TableUsageTypes.TextStrings:
                case TableUsageTypes.TextTranslations:
                    if (!_textTableNamer.FreeName(tableName))
                    {
                        if (!_userTableNamer.FreeName(tableName))
                        {
                            _pictureTableNamer.FreeName(tableName);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Convenience method to get a dataset from the clipboard.
        /// </summary>
        /// <returns>Returns a dataset on success, returns null on failure.</returns>
        public BtDataSet GetDataSetFromClipboard()
        {
            return Adapter.GetDataSetFromClipboard();
        }

        /// <summary>
        /// Merges the specified DataSet to the root document.
        /// </summary>
        /// <param name="aDataSet">The DataSet to merge with this document.</param>
        /// <param name="isForControl">True if specified dataset is embedded in .ddc file.</param>
        public virtual void ImportTables(DataSet aDataSet, bool isForControl)
        {
            Adapter.ImportDataSet(aDataSet, isForControl);
        }

        /// <summary>
        /// Merge a source table into the data set.
        /// </summary>
        /// <param name="dsClipboard">A one table dataset from the clipboard to be imported, merged, or pasted.</param>
        public virtual void ImportTableFromClipboard(BtDataSet dsClipboard)
        {
            Adapter.ImportTableAndSchema(dsClipboard, this);
        }

        /// <summary>
        /// List all the tables.
        /// </summary>
        /// <returns>Returns a list of table names and usage types for the tables.</returns>
        public List<Tuple<string, TableUsageTypes>> ListTables()
        {
            using (var serializer = DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.Unknown))
            {
                // Opens for shared reading, since only names and types are needed.
                // Returns null when the file cannot be opened.
                if (serializer.OpenInput(_databaseLocation, exclusive: false))
                { return serializer.ListTables(); }
            }

            return null;
        }

        /// <summary>
        /// Mark a new database as unmodified while leaving the no rows to indicate a data free file.
        /// </summary>
        public void MarkNewDatabaseAsUnmodified()
        {
            // Clears both the editor flag and the adapter change state; IsModified reads both.
            IsEditorPreModified = false;

            if (Adapter != null)
                { Adapter.MarkNewDataSetAsUnchanged(); }
        }

        /// <summary>
        /// Create a unique table name base on indicated usage type.
        /// </summary>
        /// <param name="tableType">The usage type.</param>
        /// <returns>Returns a table name.</returns>
        public string NextTableName(TableUsageTypes tableType)
        {
            SerialNamer namer = null;

            switch (tableType)
            {
                default:
                case TableUsageTypes.User:
                    namer = _userTableNamer;
                    break;
                case TableUsageTypes.Picture:
                    namer = _pictureTableNamer;
                    break;
                case TableUsageTypes.TextStrings:
                case TableUsageTypes.TextTranslations:
                    namer = _textTableNamer;
                    break;
            }

            // A name can be free in the namer yet already used by a table, for example one added
            // by import or paste. Drawing repeatedly skips such names.
            string tableName = namer.NextName();

            while (ContainsTable(tableName))
            { tableName = namer.NextName(); }

            return tableName;
        }

        /// <summary>
        /// Remove a table from the database and free its name for reuse.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <param name="tableType">The table type: text, image, or other.</param>
        /// <returns>Returns true if removed from the db, false on failure to remove.</returns>
        public bool RemoveTable(string tableName, TableUsageTypes tableType)
        {
            // The name is freed before removal, so it is released even if Adapter.RemoveTable then
            // fails.
            FreeTableName(tableName, tableType);

            return Adapter.RemoveTable(tableName, true);
        }

        /// <summary>
        /// Allows derived editors to resolve numeric columns before the database is stored.
        /// Does nothing in base editor.
        /// </summary>
        public virtual void ResolveNumericColumns()
        {
        }
        #endregion Methods

        #region methods that call adapter methods

        /// <summary>
        /// Sets the deleted flag and the delete flag in the data.
        /// </summary>
        /// <param name="tableName">The name of the data table.</param>
        /// <param name="keyColumnName">The name of the key column.</param>
        /// <param name="keyValue">The key value as a string.</param>
        /// <remarks>PRECONDITION: primary key datatable is not null. primary key column name is not null or empty. 
        /// primary key value is not null or empty. </remarks>
        public bool MarkDataRowForDeletion(string tableName, string keyColumnName, string keyValue)
        {
            return Adapter.MarkDataRowForDeletion(tableName, keyColumnName, keyValue);
        }

        /// <summary>
        /// Sets the deleted flag and the bool delete flag for multiple rows in the data model.
        /// </summary>
        /// <param name="tableName">The name of the table containing the rows to delete.</param>
        /// <param name="rows">An array of the row indices to delete.</param>
        /// <param name="deleteFlag">True or false value to determine if the row is deleted or restored.</param>
        /// <returns>Returns true on success, false on failure.</returns>
        public bool MarkRowsForDeletion(string tableName, int[] rows, bool deleteFlag)
        {
            return Adapter.MarkDataRowsForDeletion(tableName, rows, deleteFlag);
        }

        /// <summary>
        /// Merge a table with a table in a dataset.
        /// </summary>
        /// <remarks>The name and schema of the input table must match that of the target dataset table.</remarks>
        /// <param name="inputTable"></param>
        /// <returns></returns>
        public bool MergeTable(DataTable inputTable)
        {
            return Adapter.MergeTable(inputTable);
        }

        #endregion methods that call adapter methods

        #region I/O

        /// <summary>
        /// Clear the location of the database.
        /// </summary>
        public void Close()
        {
            _databaseLocation.Clear();
        }

        /// <summary>
        /// Create the database file and store the current DataSet to it.
        /// </summary>
        /// <returns>Returns true on success, false on failure.</returns>
        public bool Create()
        {
            bool result = false;

            // Create never overwrites an existing file and returns false at once. Store handles
            // saving over a file.
            if (File.Exists(_databaseLocation.FileSystemFileName))
                { return false; }

            using (var serializer =
                DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.Unknown))
            {
                if (serializer.OpenOutput(_databaseLocation, isSaveAs: false))
                    { result = Adapter.Store(serializer); }
            }

            return result;
        }

        /// <summary>
        /// Load the database from the file into memory.
        /// </summary>
        /// <returns>Returns true on success or if no load is required. Returns false on failure.</returns>
        public bool Load()
        {
            // Don't reload if already loaded
            if (IsLoaded || IsNew)
                { return true; }

            // Make sure the old file pre 10.1.2.322 is converted before loading
            if (!DataBuilderDatabaseFileConverter.ConvertLegacyFileIfNecessary(_databaseLocation.FileSystemFileName))
            {
                _logger.Info("ConvertLegacyFileIfNecessary FAILED");
                return false;
            }

            using (var serializer = DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.Unknown))
            {
                if (serializer.OpenInput(_databaseLocation, exclusive: true))
                {
                    // The flags are refreshed from the file on every read, so the file overrides
                    // any earlier read-only state.
                    IsLegacyFile = serializer.IsLegacyFormatDatabase;
                    IsReadOnly = serializer.IsReadOnlyDatabase;

                    Adapter.Load(serializer);
                }
            }

            // Success depends on the adapter's loaded state, not on OpenInput. A file that fails
            // to open leaves this false.
            if (!IsLoaded)
                { return false; }

            // The namers are rebuilt only after the tables are present, so generated names skip
            // every loaded table.
            ReserveInUseTableNames();

            return true;
        }

        /// <summary>
        /// Loads a single table's data on demand. Returns true if it is already loaded, and false
        /// for an unsaved database or a failed open.
        /// </summary>
        public bool LoadTable(string tableName)
        {
            // Already Loaded
            if (Adapter.IsTableLoaded(tableName))
            { return true; }

            // If database hasn't been saved yet, obviously there's nothing to load from disk.
            if (_databaseLocation.IsNew)
            { return false; }

            bool result = false;

            using (var serializer = DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.Unknown))
            {
                if (serializer.OpenInput(_databaseLocation, exclusive: true))
                {
                    IsLegacyFile = serializer.IsLegacyFormatDatabase;
                    IsReadOnly = serializer.IsReadOnlyDatabase;

                    result = Adapter.LoadTableData(serializer, tableName);
                }
            }

            if (result)
            { ReserveInUseTableNames(); }

            return result;
        }

        /// <summary>
        /// Store the database to the file on the disk.
        /// </summary>
        /// <param name="isSaveAs">True if saving to a different file name than it was loaded with.</param>
        /// <returns>Returns true on success or if no save is required. Returns false on failure.</returns>
        /// <remarks>Call this override rather than the protected base version to save the specified database file.</remarks>
        public virtual bool Store(bool isSaveAs)
        {
            // An empty, unmodified database needs no save.
            if (IsEmpty && !IsModified)
                { return true; }

            // Derived editors fix up numeric columns before serialization, so the stored data
            // includes their changes.
            ResolveNumericColumns();

            bool result = false;

            if (_isEditingCachedDataSet)
            {
                result = DataBuilderDatabaseService.Instance.UpdateFormatDatabaseCache(Adapter);
            }
            else
            {
                bool fHasLegacyFormat = false;

                using (var serializer =
                    DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.Unknown))
                {
                    if (serializer.OpenOutput(_databaseLocation, isSaveAs))
                    {
                        // A Save As writes a new file, so only an in-place save of a legacy-format
                        // file triggers conversion.
                        fHasLegacyFormat = (!isSaveAs && serializer.IsLegacyFormatDatabase);

                        result = Adapter.Store(serializer);
                    }
                }

                // Conversion runs after the serializer is disposed, so the file is no longer held
                // open. It runs even if the store failed.
                if (fHasLegacyFormat)
                    { DataBuilderDatabaseFileConverter.ConvertLegacyFile(_databaseLocation, Adapter); }
            }

            // Once a store succeeds the database is no longer new. IsLoaded then depends on the
            // adapter, and LoadTable will read from disk.
            if (result)
                { _databaseLocation.IsNew = false; }

            return result;
        }
        #endregion I/O - Input File Serialization Methods

        #region Utilities

        /// <summary>
        /// Updates database name and file name based on filepath.
        /// </summary>
        /// <param name="databaseOrFileName">File name, file path or database name.</param>
        /// <returns></returns>
        public bool UpdateNameAndFileName(string databaseOrFileName)
        {
            // Keeps the current new or existing state while renaming.
            return _databaseLocation.ParseName(databaseOrFileName, IsNew, true);
        }

        /// <summary>
        /// Returns the file-system name ending in the database extension, adding it unless it is
        /// already there in any letter case. Returns null for a blank input or one that yields no
        /// file name.
        /// </summary>
        public static string MakeFileExtensionCompliant(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
                return null;

            DataBuilderDatabaseLocation dbLocation = new DataBuilderDatabaseLocation(fileName, false);
            if (string.IsNullOrWhiteSpace(dbLocation.FileSystemFileName))
                return null;

            if (string.Compare(Path.GetExtension(dbLocation.FileSystemFileName), DataBuilderDatabaseLocation.FileExtension, true) == 0)
                return dbLocation.FileSystemFileName;

            return dbLocation.FileSystemFileName + DataBuilderDatabaseLocation.FileExtension;
        }

        /// <summary>
        /// Restore table properties when an uncommitted editing session is undone.
        /// </summary>
        public void RestoreToModified()
        {
            // Does nothing while changes are still pending, because the adapter state is already
            // modified.
            if (IsModified)
                { return; }

            Adapter.RestoreModifiedState();
        }
        #endregion Utilities

        #region Table Names

        /// <summary>
        /// Reserve a name that exists in the prototype file so that names can be regenerated safely.
        /// </summary>
        /// <param name="name">The table name.</param>
        /// <param name="tableType">The table type.</param>
        public void ReserveTableName(string name, TableUsageTypes tableType)
        {
            if (string.IsNullOrWhiteSpace(name))
                { return; }

            switch (tableType)
            {
                default:
                case TableUsageTypes.User:
                    _userTableNamer.ReserveName(name);
                    break;

                case TableUsageTypes.TextStrings:
                case TableUsageTypes.TextTranslations:
                    _textTableNamer.ReserveName(name);
                    break;

                case TableUsageTypes.Picture:
                case TableUsageTypes.PictureTranslations:
                    _pictureTableNamer.ReserveName(name);
                    break;
            }
        }

        /// <summary>
        /// Helper method to interpret table names from the data sources and reserve them to prevent issues on name generation.
        /// </summary>
        private void ReserveInUseTableNames()
        {
            // Returns early without resetting, so an empty database keeps any names it has already
            // reserved.
            if (!IsLoaded || (Adapter.DataSource == null) || (Adapter.DataSource.Tables.Count == 0))
                { return; }

            // All three namers are reset before reserving, so names freed by removed tables become
            // reusable and stale reservations are dropped.
            _pictureTableNamer.Reset();
            _userTableNamer.Reset();
            _textTableNamer.Reset();

            foreach (DataTable table in Adapter.DataSource.Tables)
            {
                ReserveTableName(table.TableName, Adapter.GetTableUsageType(table.TableName));
            }
        }

        #endregion Table Names

        #region Dispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so it never touches the adapter, which may already be
        /// finalized.
        /// </summary>
        ~DataBuilderDatabaseModel()
        {
            Dispose(false);
        }
        protected virtual void Dispose(bool canDisposeManaged)
        {
            // A guard so repeated Dispose calls are harmless.
            if (_isDisposed)
                { return; }

            if (canDisposeManaged)
            {
                // Dispose of managed resources
                Close();

                if (Adapter != null)
                {
                    Adapter.Dispose();

                    // Setting the adapter to null makes the guarded members report false or null
                    // after disposal instead of using a disposed adapter.
                    Adapter = null;
                }
            }

            // Indicate dispose for future 
            _isDisposed = true;
        }
        #endregion Dispose

    }
}
