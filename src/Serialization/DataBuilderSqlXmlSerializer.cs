using System;
using System.Collections.Generic;
using System.Data;

namespace Seagull.Data.DataBuilder.Serialization
{
   /// <summary>
   /// Defines behavior to serialize and deserialize a BtDataSet from/to a SEDB Database File(s).
   /// </summary>
   public class DataBuilderSqlXmlSerializer : DataBuilderXmlSerializer
   {

      /// <summary>
      /// Gets/Sets the SerializerType for this container
      /// </summary>
      public override DataBuilderSerializerType SerializerType
      {
         // Reports both XML and SQL Server handling, which callers can use to tell this serializer
         // apart from the plain XML one.
         get { return DataBuilderSerializerType.XmlAndSqlServer; }
      }

     /// <summary>
      /// The <see cref="SqlDatabaseService"/> used for operations.
      /// </summary>
      public SqlDatabaseService DatabaseService { get; protected set; }

      /// <summary>
      /// Initializes a new instance of this class.
      /// </summary>
      public DataBuilderSqlXmlSerializer(SqlDatabaseService service)
      {
         DatabaseService = service;
      }

      /// <summary>
      /// Opens and Attaches this instance before any serialization is attempted
      /// in input mode (read), and will return false on error.
      /// When successful, this instance will have an <see cref="System.IO.Stream"/> capable of loading the desired database file.
      /// </summary>
      /// <param name="location">The target <see cref="DataBuilderDatabaseLocation"/></param>
      /// <param name="exclusive">Flag to lock the file for exclusive access</param>
      /// <returns>true on success</returns>
      public override bool OpenInput(DataBuilderDatabaseLocation location, bool exclusive)
      {
         if (location == null && FileSystemFileName == null)
         {
            _logger.Assert(false, "Invalid parameter/condition");
            return false;
         }
         DatabaseLocation = location;
         DatabaseService.DatabaseName = location.InternalDatabaseName;

         // The file state must be known before branching, because IsLegacyFormatDatabase and
         // IsConnectedToServer both come from this object.
         _databaseFile = new DataBuilderDatabaseFile(location);
         _databaseFile.DetermineState(false, OperationType.Open);
         // If the state check reports an error, this returns false before any stream is opened or
         // any server connection is attempted.
         if (_databaseFile.IsInError) return false;
         // Recorded before the branch because the legacy path decides from it whether a connect is
         // needed.
         IsConnectedToServer = _databaseFile.IsConnected;
         // New-format files are read through the base class XML stream; legacy files are read only
         // from the server.
         if (!IsLegacyFormatDatabase)
         {
            // With new database files the application is in full control...no need to verify/ensure server connected
            //
            base.OpenInput(location, exclusive);
         }
         else if (!IsConnectedToServer)
         {
            // Attempt to connect the file here...everything else is considered best effort.
            //
            IsConnectedToServer = _databaseFile.ConnectLegacyFileToServer();
         }

         // Success means different things per format: legacy needs a live server connection, new
         // format needs an open XML stream.
         return IsLegacyFormatDatabase
            ? IsConnectedToServer
            : PersistentStream != null;
      }

      /// <summary>
      /// Opens and Attaches this instance before any serialization is attempted
      /// in output (write) mode, and will return false on error.
      /// When successful, this instance will have an <see cref="System.IO.Stream"/> capable of saving the desired database file.
      /// </summary>
      /// <param name="location">The target <see cref="DataBuilderDatabaseLocation"/></param>
      /// <param name="isSaveAs">Flag to indicate file is being creator from a SaveAs operation originating from the UI.</param>
      /// <returns>true on success</returns>
      public override bool OpenOutput(DataBuilderDatabaseLocation location, bool isSaveAs)
      {
         if (location == null && !location.IsEmbeddedDatabase && FileSystemFileName == null)
         {
            _logger.Assert(false, "Invalid parameter/condition");
            return false;
         }
         DatabaseLocation = location;
         DatabaseService.DatabaseName = location.InternalDatabaseName;
         try
         {
            _databaseFile = new DataBuilderDatabaseFile(DatabaseLocation);
            // When preparation fails, no stream is opened and the connection state is left as it
            // was.
            if (!_databaseFile.PrepareForOutput(isSaveAs))
            {
               return false;
            }
            IsConnectedToServer = _databaseFile.IsConnected;
            // Legacy and embedded databases get no XML stream; their data goes only to the server
            // in Store.
            if (!IsLegacyFormatDatabase && !location.IsEmbeddedDatabase)
            {
               // With new database files the application is in full control...open file as Xml container.
               //
               base.OpenOutput(location, isSaveAs);
            }
         }
         catch (DataBuilderDatabaseException dse)
         {
            _logger.Assert(false, dse.Message);
            // Database exceptions pass through with their own type; anything else is wrapped as a
            // serialization exception.
            throw dse;
         }
         catch (Exception e)
         {
            _logger.Assert(false, e.Message);
            throw new DataBuilderSerializationException(e.Message, e);
         }
         // Embedded databases count as opened without a stream; other locations need the XML
         // stream.
         return DatabaseLocation.IsEmbeddedDatabase || PersistentStream != null;
      }

      /// <summary>
      /// Closes the <see cref="System.IO.Stream"/> for this instance.
      /// It does not close the <paramref name="Stream"/> if it was attached.
      /// </summary>
      public override void Close()
      {
         // The XML stream is closed before any detach or reconnect, so the file is not held open
         // by this instance during either.
         base.Close(); // Close the XML stream if one was opened
         // Nothing is done on the server when there is no file, or when it is neither new nor
         // present on disk.
         if (_databaseFile == null || (!_databaseFile.IsNew && !_databaseFile.FileExists)) return;
         // Legacy files are detached after use; new-format files that are not connected are
         // reconnected instead.
         if (IsLegacyFormatDatabase && IsConnectedToServer && _databaseFile != null)
         {
            // We let file be removed from server to be at caller's discretion
            //
            _databaseFile.DetachFromServer();
         }
         else if (!IsLegacyFormatDatabase && !IsConnectedToServer)
         {
            // Attempt to reconnect the file to server
            //
            if (!string.IsNullOrWhiteSpace(FileSystemFileName))
            {
               _logger.Info("Connecting {0} to Database Server", FileSystemFileName);
            }
            _databaseFile.ConnectFileToServer();
         }
      }

      /// <summary>
      /// Loads all data tables from the Input <see cref="System.IO.Stream"/>
      /// </summary>
      /// <param name="inputDataSet">The target <see cref="BtDataSet"/> instance</param>
      /// <returns>true on success</returns>
      public override bool Load(BtDataSet inputDataSet)
      {
         // New-format files load from the XML container first, and fall back to the server only
         // when connected.
         if (!IsLegacyFormatDatabase)
         {
            if (base.Load(inputDataSet))
            {
               // We attempt to load everything from Xml container file first, if applicable.
               //
               return true;
            }
            if (!IsConnectedToServer)
            {
               // We had an Xml container, and the load from it failed..we are done then.
               //
               return false;
            }
         }
         try
         {
            List<string> tableNames = DatabaseService.ListTables();
            // An empty or missing table list fails before the target is cleared, so the caller's
            // data set is left untouched.
            if (tableNames == null || tableNames.Count == 0)
            {
               return false;
            }
            // Clearing happens only after the server has returned table names, so a failed listing
            // loses nothing.
            BtDataSetAdapter.ClearDataSet(inputDataSet);  // Remove all tables
            // Schema tables must be merged before the data tables are added, and the loop below
            // skips them so they are not added twice.
            if (!LoadSchemaTables(inputDataSet, tableNames))
            {
               return false;
            }
            foreach (string tableName in tableNames)
            {
               if (!BtDataSet.IsSchemaTable(tableName))
               {
                  DataTable table = LoadTableData(tableName);
                  inputDataSet.Tables.Add(table);
               }
            }
            // Marks every loaded row Unchanged, so the load itself does not appear as pending
            // edits.
            inputDataSet.AcceptChanges();
         }
         catch (Exception e)
         {
            _logger.Error(e.Message);
            throw new DataBuilderSerializationException(e);
         }
         return true;
      }

      /// <summary>
      /// Loads a single <see cref="System.Data.DataTable"/> given by name from the <see cref="System.IO.Stream"/> for this instance.
      /// </summary>
      /// <param name="tableName">The name of the table</param>
      /// <returns>the table that was loaded, or null on failure</returns>
      public override DataTable LoadTableData(string tableName)
      {
         // The server is read only for a connected legacy file; every other case reads from the
         // XML stream.
         if (!IsLegacyFormatDatabase || !IsConnectedToServer)
         {
            return base.LoadTableData(tableName);
         }
         if (string.IsNullOrWhiteSpace(tableName))
         {
            _logger.Assert(false, "Invalid Parameter");
            return null;
         }
         try
         {
            return DatabaseService.LoadTableData(tableName);
         }
         catch (Exception e)
         {
            _logger.Error(e.Message);
            throw new DataBuilderSerializationException(e);
         }
      }


      /// <summary>
      /// Persists the <paramref name="outputDataSet"/> to the <see cref="System.IO.Stream"/> of this instance.
      /// </summary>
      /// <param name="outputDataSet">The target <see cref="BtDataSet"/> instance</param>
      /// <returns>true on success</returns>
      public override bool Store(BtDataSet outputDataSet, DbTableStateCurator tableStateCurator)
      {
         // For a new, non-embedded file the XML container is written first, and a failure there
         // stops before the server is touched.
         if (!IsLegacyFormatDatabase && !DatabaseLocation.IsEmbeddedDatabase)
         {
            if (!base.Store(outputDataSet, tableStateCurator))
            {
               return false;
            }
         }
         bool bRet = true;
         try
         {
            // Accepting changes here clears row states, so the server sync below cannot rely on
            // them and replaces whole tables instead.
            outputDataSet.AcceptChanges();  // to conform to LDS behavior applying all changes
            if (!IsConnectedToServer)
            {
               // Without a server, a new-format save counts as done once the XML is written; a
               // legacy save cannot succeed.
               return !IsLegacyFormatDatabase;
            }
            // Delete first...before edit, rename or create
            //
            foreach (DbTableStateInfo tableStateInfo in tableStateCurator)
            {
               if (tableStateInfo.IsDeleted)
               {
                  DatabaseService.DeleteTable(tableStateInfo.OriginalName);
               }
            }
            foreach (DataTable table in outputDataSet.Tables)
            {
               // Looked up by the table's current name; tables without state info skip the rename
               // step.
               DbTableStateInfo tableStateInfo = tableStateCurator.FindElement(table.TableName);
               if (tableStateInfo != null)
               {
                  if (tableStateInfo.IsDeleted)
                  {
                     continue; // already deleted above
                  }
                  if (tableStateInfo.IsRenamed)
                  {
                     DatabaseService.RenameTable(tableStateInfo.OriginalName, tableStateInfo.CurrentName);
                  }
               }
               // This check runs after any rename, so it finds the table under its new name.
               if (DatabaseService.TableExists(table.TableName))
               {
                  // Non-schema tables are always dropped and recreated. Schema tables are
                  // recreated only when their state changed; otherwise only their rows are
                  // replaced.
                  if (!BtDataSet.IsSchemaTable(table.TableName) || tableStateInfo?.HasStateChanged() == true)
                  {
                     // For schema tables we just set its values, unless we need to recreate it
                     //
                     if (DatabaseService.DeleteTable(table.TableName) && DatabaseService.CreateTable(table))
                     {
                        bRet &= DatabaseService.ReplaceTableData(table);
                     }
                  }
                  else
                  {
                     bRet &= DatabaseService.ReplaceTableData(table);
                  }
               }
               else if (DatabaseService.CreateTable(table))
               {
                  bRet &= DatabaseService.SaveTableData(table);
               }
               else
               {
                  // A failed create marks the whole save as failed, but the remaining tables are
                  // still processed.
                  bRet = false;
               }
            }
         }
         catch (Exception e)
         {
            _logger.Assert(false, e.Message);
            throw new DataBuilderSerializationException(e);
         }
         return bRet;
      }

      /// <summary>
      /// Loads the schema table from an input stream, storing them in the given BtDataSet 
      /// </summary>
      /// <param name="inputDataSet">The parent DataSet to host the result</param>
      /// <param name="tableNames">The collection of tables to consider</param>
      private bool LoadSchemaTables(BtDataSet inputDataSet, List<string> tableNames)
      {
         if (inputDataSet == null || tableNames == null)
         {
            _logger.Assert(false, "Invalid Parameter");
            return false;
         }

         // A separate holder is used so the three schema tables can be merged together by
         // MergeSchemaTables.
         DataSet schemaDataSet = new DataSet("BtReaderDs");

         //Retrive All Tables Properties DataSet
         bool hasIt = false;
         if (tableNames.Contains(BtDataSet.BtTablePropertiesTableName))
         {
            DataTable tableProperties = LoadTableData(BtDataSet.BtTablePropertiesTableName);
            if (tableProperties != null)
            {
               schemaDataSet.Tables.Add(tableProperties);
               hasIt = true;
            }
         }

         //Retrive All Tables Column Properties DataSet
         if (tableNames.Contains(BtDataSet.BtColumnPropertiesTableName))
         {
            DataTable columnsProperties = LoadTableData(BtDataSet.BtColumnPropertiesTableName);
            if (columnsProperties != null)
            {
               schemaDataSet.Tables.Add(columnsProperties);
               hasIt = true;
            }
         }

         //Retrive Database Properties DataTable
         if (tableNames.Contains(BtDataSet.BtDatabasePropertiesTableName))
         {
            DataTable databaseProperties = LoadTableData(BtDataSet.BtDatabasePropertiesTableName);
            if (databaseProperties != null)
            {
               schemaDataSet.Tables.Add(databaseProperties);
               hasIt = true;
            }
         }

         // Requires at least one schema table on the server; the merge then requires at least two
         // of the three.
         return hasIt && MergeSchemaTables(inputDataSet, schemaDataSet);
      }
   }
}
