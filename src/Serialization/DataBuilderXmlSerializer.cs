using Seagull.Framework.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Xml;

namespace Seagull.Data.DataBuilder.Serialization
{
   /// <summary>
   /// Defines behavior to serialize and deserialize a BtDataSet from/to XML container(s).
   /// </summary>
   public class DataBuilderXmlSerializer : IDataBuilderDatabaseSerializer, IDisposable
   {
      /// <summary>
      /// Shared by all instances and by the derived serializer.
      /// </summary>
      static protected Log _logger = new Log();

      protected DataBuilderDatabaseFile _databaseFile;
      /// <summary>
      /// When true, the stream belongs to the caller, and Close leaves it open.
      /// </summary>
      private bool _streamWasAttached = false;
      private string _filesystemFileName;
      private string _pathToFile;

      /// <summary>
      /// Gets/Sets the SerializerType for this container
      /// </summary>
      public virtual DataBuilderSerializerType SerializerType
      {
         get { return DataBuilderSerializerType.PlainXml; }
      }

      /// <summary>
      /// Gets/sets the location details associated to this instance
      /// </summary>
      public DataBuilderDatabaseLocation DatabaseLocation { get; set; }

      /// <summary>
      /// Gets the database name from the location details
      /// </summary>
      public string DatabaseName
      {
         get { return DatabaseLocation.DatabaseName; }
      }

      /// <summary>
      /// Gets/Sets the system file name associated, if any.
      /// </summary>
      public string FileSystemFileName
      {
         // The location's file name wins; the local field is used only while no location is set.
         get { return DatabaseLocation?.FileSystemFileName ?? _filesystemFileName; }
         set
         {
            if (DatabaseLocation != null)
            {
               DatabaseLocation.FileSystemFileName = value;
               return;
            }
            _filesystemFileName = value;
         }
      }

      /// <summary>
      /// Gets the path to the database file from the DatabaseLocation, if any,
      /// otherwise it returns the default path for SqlLocalDB.
      /// </summary>
      public string PathToDatabaseFile
      {
         get
         {
            // Precedence is the location's path, then an explicitly set path, then the SqlLocalDB
            // default.
            if (DatabaseLocation != null)
            {
               return DatabaseLocation.PathToFile;
            }
            if (!string.IsNullOrWhiteSpace(_pathToFile))
            {
               return _pathToFile;
            }
            return SqlDatabaseService.LocalDbPath;
         }
         set { _pathToFile =  value; }
      }

      /// <summary>
      /// Gets the <see cref="System.IO.Stream"/> currently attached to this instance
      /// </summary>
      public Stream PersistentStream { get; protected set; }

      /// <summary>
      /// Gets whether the input or output IO operations were successful resulting
      /// in a become connected universe.
      /// </summary>
      public bool IsConnectedToServer { get; protected set; }

      /// <summary>
      /// Gets an indication whether we were able to open a legacy format database
      /// </summary>
      public bool IsLegacyFormatDatabase
      {
         // Defaults to false until an open call has created the database file object.
         get { return _databaseFile?.IsLegacy ?? false; }
      }

      /// <summary>
      /// Gets whether the database is thought to be ReadOnly
      /// </summary>
      public bool IsReadOnlyDatabase
      {
         get { return _databaseFile?.IsReadOnly ?? false; }
      }

      /// <summary>
      /// Gets whether the database file was moved to match the app's paths
      /// </summary>
      public bool WasFileMoved
      {
         get { return _databaseFile?.FileWasMoved ?? false; }
      }

      /// <summary>
      /// Opens and Attaches this instance before any serialization is attempted
      /// in input mode (read), and will return false on error.
      /// When successful, this instance will have an <see cref="System.IO.Stream"/> capable of loading the desired database file.
      /// </summary>
      /// <param name="location">The target <see cref="DataBuilderDatabaseLocation"/></param>
      /// <param name="exclusive">Flag to lock the file for exclusive access</param>
      /// <returns>true on success</returns>
      public virtual bool OpenInput(DataBuilderDatabaseLocation location, bool exclusive)
      {
         if (location == null && FileSystemFileName == null)
         {
            _logger.Assert(false, "Invalid parameter/condition");
            return false;
         }
         DatabaseLocation = location;
         try
         {
            // A stream opened here is owned by this instance and must be closed by Close.
            _streamWasAttached = false;
            _databaseFile = new DataBuilderDatabaseFile(location);
            _databaseFile.DetermineState(false, OperationType.Open);
            if (_databaseFile.IsInError) return false;
            // With exclusive access, other readers are refused; otherwise they may share the file
            // for reading.
            PersistentStream = File.Open(FileSystemFileName, FileMode.Open, FileAccess.Read, exclusive ? FileShare.None : FileShare.Read);
         }
         catch (Exception e)
         {
            throw new DataBuilderSerializationException(e.Message, e);
         }
         return PersistentStream != null;
      }

      /// <summary>
      /// Opens and Attaches this instance before any serialization is attempted
      /// in output (write) mode, and will return false on error.
      /// When successful, this instance will have an <see cref="System.IO.Stream"/> capable of saving the desired database file.
      /// </summary>
      /// <param name="location">The target <see cref="DataBuilderDatabaseLocation"/></param>
      /// <param name="isSaveAs">Flag to indicate file is being creator from a SaveAs operation originating from the UI.</param>
      /// <returns>true on success</returns>
      public virtual bool OpenOutput(DataBuilderDatabaseLocation location, bool isSaveAs)
      {
         if (location == null && FileSystemFileName == null)
         {
            _logger.Assert(false, "Invalid parameter/condition");
            return false;
         }
         DatabaseLocation = location;
         try
         {
            _streamWasAttached = false;
            // FileMode.Create truncates an existing file, so earlier contents are gone as soon as
            // output is opened.
            PersistentStream = File.Open(FileSystemFileName, FileMode.Create, FileAccess.Write, FileShare.None);
         }
         catch (Exception e)
         {
            throw new DataBuilderSerializationException(e.Message, e);
         }
         return PersistentStream != null;
      }

      /// <summary>
      /// Allows for setting an already created or existent stream at location.DatabaseName
      /// </summary>
      /// <param name="toAttach">The new <see cref="System.IO.Stream"/> instance to attach</param>
      /// <returns>true on success</returns>
      public bool AttachStream(Stream toAttach)
      {
         if (toAttach == null)
         {
            _logger.Assert(false, "Invalid parameter");
            return false;
         }
         // Any previously held stream is replaced without being closed.
         PersistentStream = toAttach;
         _streamWasAttached = true;
         return true;
      }

      /// <summary>
      /// Closes the <see cref="System.IO.Stream"/> for this instance.
      /// It does not close the <paramref name="Stream"/> if it was attached.
      /// </summary>
      public virtual void Close()
      {
         if (!_streamWasAttached && PersistentStream != null)
         {
            PersistentStream.Close();
            PersistentStream.Dispose();
            PersistentStream = null;
         }
      }

      /// <summary>
      /// Loads all data tables from the Input <see cref="System.IO.Stream"/>
      /// </summary>
      /// <param name="inputDataSet">The target <see cref="BtDataSet"/> instance</param>
      /// <returns>true on success</returns>
      public virtual bool Load(BtDataSet inputDataSet)
      {
         if (inputDataSet == null || PersistentStream == null)
         {
            _logger.Assert(false, "Invalid parameter/state");
            return false;
         }
         return LoadEntireDataSetXml(inputDataSet);
      }

      /// <summary>
      /// Loads the schema for the entire dataset
      /// </summary>
      /// <param name="inputDataSet">The target <see cref="BtDataSet"/> instance</param>
      /// <returns>true on success</returns>
      public virtual bool LoadSchema(BtDataSet inputDataSet)
      {
         if (inputDataSet == null || PersistentStream == null)
         {
            _logger.Assert(false, "Invalid parameter/state");
            return false;
         }
         return LoadEntireSchemaXml(inputDataSet);
      }
      /// <summary>
      /// Loads the request type of tables (User/System) from the target <see cref="System.IO.Stream"/>.
      /// </summary>
      /// <param name="inputDataSet">The target <see cref="BtDataSet"/> instance</param>
      /// <param name="tableType">Flags whether User or System tables are of interest.</param>
      /// <returns>true on success</returns>
      public virtual bool LoadTables(BtDataSet inputDataSet, TableUsageTypes tableType)
      {
         if (inputDataSet == null || PersistentStream == null)
         {
            _logger.Assert(false, "Invalid parameter/state");
            return false;
         }
         // All types means the full load, so the request is passed on to Load.
         if (tableType == TableUsageTypes.All)
         {
            return Load(inputDataSet); // Just call function version
         }
         return LoadFromXml(inputDataSet, tableType);
      }

      /// <summary>
      /// Loads a single <see cref="System.Data.DataTable"/> given by name from the <see cref="System.IO.Stream"/> for this instance.
      /// </summary>
      /// <param name="tableName">The name of the table</param>
      /// <returns>the table that was loaded, or null on failure</returns>
      public virtual DataTable LoadTableData(string tableName)
      {
         if (string.IsNullOrWhiteSpace(tableName) || PersistentStream == null)
         {
            _logger.Assert(false, "Invalid parameter/state");
            return null;
         }
         return LoadDataTableXml(tableName);
      }

      /// <summary>
      /// Persists the <paramref name="outputDataSet"/> to the <see cref="System.IO.Stream"/> of this instance.
      /// </summary>
      /// <param name="outputDataSet">The target <see cref="BtDataSet"/> instance</param>
      /// <param name="tableStateCurator">A collection of DbTableStateInfo instance</param>
      /// <returns>true on success</returns>
      public virtual bool Store(BtDataSet outputDataSet, DbTableStateCurator tableStateCurator)
      {
         if (outputDataSet == null || PersistentStream == null)
         {
            _logger.Assert(false, "Invalid parameter/state");
            return false;
         }
         return StoreAsXml(outputDataSet);
      }

      /// <summary>
      /// Lists the currently available tables from the <see cref="System.IO.Stream"/> of this instance.
      /// </summary>
      /// <returns>A collection of tuples where Item1 is the user given table name and Item2 the <see cref="System.Data.DataTable"/>'s type</returns>
      ///
      public virtual List<Tuple<string, TableUsageTypes>> ListTables()
      {
         if (PersistentStream == null)
         {
            _logger.Assert(false, "Invalid state");
            return null;
         }

         try
         {
            BtDataSet btDataSet = new BtDataSet();
            // A fresh data set is used so listing tables never touches the caller's data.
            if (!LoadSchemaTablesXml(btDataSet, true))
               return null;
            return ListTablesInSchema(btDataSet._BARTENDER_TableProperties);
         }
         catch (Exception ex)
         {
            throw new DataBuilderSerializationException(ex.Message, ex);
         }
      }

      /// <summary>
      /// Gets the database file info for this instance.
      /// </summary>
      public DataBuilderDatabaseFile GetFile()
      {
         return _databaseFile;
      }

      /// <summary>
      /// Loads all data table from Xml file container.
      /// </summary>
      /// <param name="targetDataSet">The target <see cref="BtDataSet"/> instance</param>
      /// <returns>true on success</returns>
      protected bool LoadEntireDataSetXml(BtDataSet targetDataSet)
      {
         try
         {
            // The target is cleared first; if reading then throws, it stays empty.
            BtDataSetAdapter.ClearDataSet(targetDataSet);
            DataSet inputDataSet = new DataSet("BtDataSetInput");
            // Reads the whole stream in one pass.
            inputDataSet.ReadXml(PersistentStream);
            if (!MergeSchemaTables(targetDataSet, inputDataSet))
            {
               return false;
            }
            foreach (DataTable table in inputDataSet.Tables)
            {
               if (!BtDataSet.IsSchemaTable(table.TableName))
               {
                  // Copied because a DataTable can belong to only one DataSet, and the original
                  // still belongs to inputDataSet.
                  targetDataSet.Tables.Add(table.Copy());
               }
            }
            targetDataSet.AcceptChanges();
         }
         catch (Exception e)
         {
            throw new DataBuilderSerializationException(e.Message, e);
         }
         return true;
      }

      /// <summary>
      /// Loads only those tables in the request category Types.
      /// </summary>
      /// <param name="dataSet">The resulting <see cref="BtDataSet"/> instance</param>
      /// <param name="tableType">One of the <see cref="TableUsageTypes"/></param>
      /// <returns>true upon success</returns>
      protected bool LoadFromXml(BtDataSet dataSet, TableUsageTypes tableType)
      {
         try
         {
            if (!LoadSchemaTablesXml(dataSet, true))
               return false;
            var tableList = ListTablesInSchema(dataSet._BARTENDER_TableProperties);
            if (tableList == null || tableList.Count == 0)
            {
               return false;
            }
            foreach (var tableTuple in tableList)
            {
               if (tableTuple.Item2 == tableType)
               {
                  DataTable table = LoadDataTableXml(tableTuple.Item1);
                  if (table != null)
                  {
                     dataSet.Tables.Add(table);
                  }
               }
            }
            dataSet.AcceptChanges();
         }
         catch (Exception e)
         {
            throw new DataBuilderSerializationException(e.Message, e);
         }
         return true;
      }

      /// <summary>
      /// Loads only the schema information from the <see cref="System.IO.Stream"/> of this instance.
      /// </summary>
      /// <param name="btDataSet">The instance of <see cref="BtDataSet"/> to receive the info in a clone of the input stream version</param>
      protected bool LoadEntireSchemaXml(BtDataSet btDataSet)
      {
         if (btDataSet == null || PersistentStream == null)
         {
            return false;
         }
         BtDataSetAdapter.ClearDataSet(btDataSet);
         try
         {
            DataSet inputDataSet = new DataSet("InputBtDataSet");
            // Because we need the BtDataSet types, this is the only sure way to preserve all column names
            //
            inputDataSet.ReadXmlSchema(PersistentStream);
            // Rewound so the schema-table reads that follow start from the top of the stream.
            PersistentStream.Seek(0, SeekOrigin.Begin);
            foreach (DataTable table in inputDataSet.Tables)
            {
               if (!BtDataSet.IsSchemaTable(table.TableName))
               {
                  // Clone keeps only the structure, so data tables come back empty and schema
                  // tables are filled separately.
                  btDataSet.Tables.Add(table.Clone());
               }
            }

            // False keeps the cloned tables just added instead of clearing them.
            return (LoadSchemaTablesXml(btDataSet, false));
         }
         catch (Exception e)
         {
            throw new DataBuilderSerializationException(e.Message, e);
         }
      }
      /// <summary>
      /// Loads the schema tables only using the XML API.
      /// </summary>
      /// <param name="btDataSet">The target <see cref="BtDataSet"/> instance</param>
      /// <param name="clear">If true, removes already loaded schema tables from the target before processing</param>
      /// <returns>true upon success</returns>
      protected bool LoadSchemaTablesXml(BtDataSet btDataSet, bool clear = true)
      {
         if (btDataSet == null || PersistentStream == null)
         {
            return false;
         }
         try
         {
            if (clear)
            {
               BtDataSetAdapter.ClearDataSet(btDataSet);
            }
            DataSet inputDataSet = new DataSet("InputBtDataSet");

            // All three schema tables are required; a missing one fails the load. Each read starts
            // from the beginning of the stream.
            DataTable dbDataTable = LoadDataTableXml(BtDataSet.BtDatabasePropertiesTableName);
            if (dbDataTable == null)
            {
               return false;
            }
            inputDataSet.Tables.Add(dbDataTable);

            DataTable tableDataTable = LoadDataTableXml(BtDataSet.BtTablePropertiesTableName);
            if (tableDataTable == null)
            {
               return false;
            }
            inputDataSet.Tables.Add(tableDataTable);

            DataTable columnDataTable = LoadDataTableXml(BtDataSet.BtColumnPropertiesTableName);
            if (columnDataTable == null)
            {
               return false;
            }
            inputDataSet.Tables.Add(columnDataTable);

            inputDataSet.AcceptChanges();

            // Now we merge the schema tabls
            //
            return MergeSchemaTables(btDataSet, inputDataSet);
         }
         catch (Exception e)
         {
            throw new DataBuilderSerializationException(e.Message, e);
         }
      }

      /// <summary>
      /// Common function for all Store implementationss
      /// </summary>
      /// <param name="dataSet">The outputting <see cref="BtDataSet"/></param>
      /// <returns>true on success</returns>
      protected bool StoreAsXml(BtDataSet dataSet)
      {
         try
         {
            dataSet.AcceptChanges();  // Conform to what LyvyCore would do
            XmlWriterSettings settings = new XmlWriterSettings();
            // The writer closes PersistentStream when it is disposed, unless the stream was attached
            // by the caller, who keeps it open.
            settings.CloseOutput = !_streamWasAttached;
            // Characters that are invalid in XML are written without a check.
            settings.CheckCharacters = false;
            settings.Encoding = Encoding.UTF8;
            settings.Indent = true;

            using (XmlWriter writer = XmlWriter.Create(PersistentStream, settings))
            {
               // The inline schema is written so a later load keeps column types and table
               // structure.
               dataSet.WriteXml(writer, XmlWriteMode.WriteSchema);
               writer.Flush();
               return true;
            }
         }
         catch (Exception e)
         {
            throw new DataBuilderSerializationException(e.Message, e);
         }
      }

      /// <summary>
      /// Merge schema information in input data set table into the given btDataSet
      /// </summary>
      /// <param name="btDataSet">The target BtDataSet</param>
      /// <param name="inputDataSet">The input data set</param>
      protected bool MergeSchemaTables(BtDataSet btDataSet, DataSet inputDataSet)
      {
         int tablesLoaded = 0;
         // Reset so the flag is true only when a table-properties table with the usage-type column
         // is merged.
         btDataSet.HadTableTypesColumn = false;
         foreach (DataTable table in inputDataSet.Tables)
         {
            // Table names are matched without regard to case.
            if (string.Compare(table.TableName, BtDataSet.BtDatabasePropertiesTableName, ignoreCase: true) == 0)
            {
               btDataSet._BARTENDER_DatabaseProperties.Merge(table);
               tablesLoaded += 1;
            }
            else if (string.Compare(table.TableName, BtDataSet.BtTablePropertiesTableName, ignoreCase: true) == 0)
            {
               btDataSet.HadTableTypesColumn = (table.Columns.Contains(BtDataSet.TableUsageTypeColumn));
               btDataSet._BARTENDER_TableProperties.Merge(table);
               tablesLoaded += 1;
            }
            else if (string.Compare(table.TableName, BtDataSet.BtColumnPropertiesTableName, ignoreCase: true) == 0)
            {
               btDataSet._BARTENDER_ColumnProperties.Merge(table);
               tablesLoaded += 1;
            }
         }

         btDataSet.AcceptChanges();  // to conform to lyvy

         // At least two of the three schema tables must be present, in any combination.
         return tablesLoaded >= 2; // The two table properties table atleast
      }

      /// <summary>
      /// Loads the Schema Xml from the DataBuilderDatabaseLocation
      /// </summary>
      protected DataSet LoadSchemaXml()
      {
         if (PersistentStream == null)
         {
            _logger.Assert(false, "NULL Input Stream");
            return null;
         }

         DataSet schemaDataSet = new DataSet();
         schemaDataSet.ReadXmlSchema(PersistentStream);
         PersistentStream.Seek(0, SeekOrigin.Begin);
         return schemaDataSet;
      }

      /// <summary>
      /// Loads the require table from file container.
      /// </summary>
      /// <param name="tableName">Name of table stored in this DataBuilderDatabaseFile </param>
      protected DataTable LoadDataTableXml(string tableName)
      {
         if (string.IsNullOrWhiteSpace(tableName) || PersistentStream == null)
         {
            _logger.Assert(false, "Invalid state/parameter");
            return null;
         }
         DataTable table = new DataTable(tableName);
         // Rewinding after each read, failed or not, lets any number of tables be read from the
         // same stream in turn.
         try
         {
            table.ReadXml(PersistentStream);
         }
         finally
         {
            PersistentStream.Seek(0, SeekOrigin.Begin);
         }
         return table;
      }

      /// <summary>
      /// Updates the require table from file container.
      /// </summary>
      /// <param name="table">Table to be updated with newly read xml file </param>
      protected bool LoadDataTableXml(DataTable table)
      {
         if (table == null || PersistentStream == null)
         {
            _logger.Assert(false, "Invalid state/parameter");
            return false;
         }
         table.ReadXml(PersistentStream);
         PersistentStream.Seek(0, SeekOrigin.Begin);
         return true;
      }


      /// <summary>
      /// Lists all tables in the target TablesProperties table.
      /// </summary>
      /// <param name="tablePropertiesTable">"_BARTENDER_TableProperties" a <see cref="DataTable"/> instance</param>
      /// <returns>A list of tuples of name of table and the type (System, User)</returns>
      protected List<Tuple<string, TableUsageTypes>> ListTablesInSchema(DataTable tablePropertiesTable)
      {
         if (tablePropertiesTable == null || tablePropertiesTable.TableName != BtDataSet.BtTablePropertiesTableName)
         {
            _logger.Assert(false, "Invalid parameter");
            return null;
         }

         var nameTypeTuples = new List<Tuple<string, TableUsageTypes>>();
         int nameColumnIndex = tablePropertiesTable.Columns[BtDataSet.TableNameColumn].Ordinal;
         // Set to -1 when the usage-type column is absent; every table is then listed as User.
         int tableTypeColumnIndex = tablePropertiesTable.Columns.Contains(BtDataSet.TableUsageTypeColumn)
            ? tablePropertiesTable.Columns[BtDataSet.TableUsageTypeColumn].Ordinal
            : -1;
         foreach (DataRow row in tablePropertiesTable.Rows)
         {
            object o = row[nameColumnIndex];
            if (o != null && o != DBNull.Value)
            {
               string name = o.ToString();
               if (!string.IsNullOrWhiteSpace(name))
               {
                  var type = TableUsageTypes.User;
                  if (tableTypeColumnIndex != -1)
                  {
                     o = row[tableTypeColumnIndex];
                     if (o != null || o != DBNull.Value)
                     {
                        // Values that cannot be parsed fall back to User instead of being skipped.
                        if (Enum.TryParse<TableUsageTypes>(o.ToString(), out type))
                        {
                           nameTypeTuples.Add(new Tuple<string, TableUsageTypes>(name, type));
                           continue;
                        }
                     }
                  }
                  nameTypeTuples.Add(new Tuple<string, TableUsageTypes>(name, TableUsageTypes.User));
               }
            }
         }
         // Returns null rather than an empty list when no named tables are found.
         return nameTypeTuples.Count != 0
            ? nameTypeTuples
            : null;
      }

      /// <summary>
      /// Gets the expected path and filename for the SEDB file.
      /// </summary>
      protected string GetFileName()
      {
         if (!string.IsNullOrWhiteSpace(FileSystemFileName))
         {
            return FileSystemFileName;
         }
         if (string.IsNullOrWhiteSpace(DatabaseName))
         {
            return null;
         }
         // For example, path "C:\Data" and name "Labels" give "C:\Data\Labels.btdb".
         return Path.Combine(PathToDatabaseFile, DatabaseName + ".btdb");
      }

      #region IDisposable members

      /// <summary>
      /// Implements IDisposable
      /// </summary>
      public void Dispose()
      {
         Dispose(true);
         System.GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Implements destructor for this class
      /// </summary>
      ~DataBuilderXmlSerializer()
      {
         // From the finalizer, managed objects such as the stream are not touched, so Close is not
         // called.
         Dispose(false);
      }

      private bool _isDisposed = false;
      /// <summary>
      /// Implements Dispose Pattern
      /// </summary>
      protected virtual void Dispose(bool bCanDisposeManaged)
      {
         // Guards against disposing twice when both Dispose and the finalizer run.
         if (_isDisposed) return;

         if (bCanDisposeManaged)
         {
            // Clean managed resources
            Close();
         }

         _isDisposed = true;
      }
      #endregion
   }
}
