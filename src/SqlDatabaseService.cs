using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using Seagull.Data.DataBuilder.SqlServer;
using Seagull.Framework.Logging;
using Seagull.Framework.Utility;

namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// This section handles the underlying service to Database work.
    /// </summary>
    public class SqlDatabaseService
    {
        /// <summary>
        /// Thin wrapper: server-level operations go to SqlLocalServer, and table operations go to a
        /// single SqlDatabase instance.
        /// </summary>
        private static readonly Log _logger = new Log();

        private readonly SqlDatabase _database = new SqlDatabase(null);

        public static string LocalDbPath
        {
            get { return SqlLocalServer.LocalDbPath; }
            set { SqlLocalServer.LocalDbPath = value; }
        }

        public string Server
        {
            get { return _database.Server; }
            set { _database.Server = value; }
        }

        public string DatabaseName
        {
            get { return _database.DatabaseName; }
            set { _database.DatabaseName = value; }
        }

        /// <summary>
        /// A null name means the local server.
        /// </summary>
        public SqlDatabaseService(string serverName = null)
        {
            Server = serverName ?? SqlLocalServer.ServerName;
        }

        public bool CreateDatabase(string databaseName)
        {
            return SqlLocalServer.CreateDatabase(databaseName);
        }

        public bool CreateDatabaseOnFile(string databaseName, string dbFilePath, string logFilePath, bool forAttach)
        {
            return SqlLocalServer.CreateDatabaseOnFile(databaseName, dbFilePath, logFilePath, forAttach);
        }

        /// <returns> True: Database is currently attached to the server
        ///           False: Database not attached
        /// </returns>
        public bool IsDatabaseConnected(string databaseName)
        {
            return SqlLocalServer.IsDatabaseConnected(databaseName);
        }

        public bool IsDatabaseServerConnected()
        {
            return SqlLocalServer.IsDatabaseServerConnected();
        }

        /// <summary>
        ///  Detach the named database from the SQL server (which detaches all files as well)
        /// </summary>
        public bool DetachDatabase(string databaseName)
        {
            return SqlLocalServer.DetachDatabase(databaseName);
        }

        /// <summary>
        ///  Drop the named database from the SQL server (which drops all files as well)
        /// </summary>
        public bool DropDatabase(string databaseName)
        {
            return SqlLocalServer.DropDatabase(databaseName);
        }

        public bool DropDatabaseForFile(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                _logger.Assert(false, "invalid file name");
                return false;
            }

            string databaseName = SqlLocalServer.ExtractDbNameFromFileName(fileName);
            if (string.IsNullOrWhiteSpace(databaseName))
                return false;

            return DropDatabase(databaseName);
        }

        /// <summary>
        /// With checkExistence off, the file name is looked up even if the database is not
        /// attached.
        /// </summary>
        public string LookupDatabaseFileName(string databaseName, bool checkExistence = true)
        {
            if (checkExistence && !IsDatabaseConnected(databaseName))
                return null;

            return SqlLocalServer.GetDatabaseFileName(databaseName);
        }

        public List<string> ListConnectedDatabases()
        {
            return SqlLocalServer.ListConnectedDatabases();
        }

        public List<Tuple<string, string>> ListConnectedDatabasesAndFiles()
        {
            return SqlLocalServer.ListConnectedDatabasesAndFiles();
        }

        public List<Tuple<string, string>> ListDatabasesAndFilesOnPath(string path, string databaseMask)
        {
            return SqlLocalServer.ListDatabasesAndFilesOnPath(path, databaseMask);
        }

        // Used for any of the file open or saving activities, to properly differentiate the
        // path from either the database folder path, or the path that the file name may have
        // identified as part of its definition
        public bool DecipherDatabaseNamePath(bool isNew, ref string databaseFileName, ref string databaseName, out string pathToDatabaseFiles)
        {
            pathToDatabaseFiles = null;

            if (string.IsNullOrWhiteSpace(databaseFileName) && string.IsNullOrWhiteSpace(databaseName))
                return false;

            // Both provided, and Path is found on the database file name
            if (!string.IsNullOrWhiteSpace(databaseFileName) && !string.IsNullOrWhiteSpace(databaseName))
            {
                pathToDatabaseFiles = SqlLocalServer.ExtractDbPathFromFileName(databaseFileName);
                return true;
            }

            // No file name, use local path and either the provided or an assigned name
            // UNLESS the provided parameter is actually the file name and needs to be processed
            if (!string.IsNullOrWhiteSpace(databaseName))
            {
                // A name containing a directory separator is treated as a file path, e.g.
                // "C:\Data\Db1.mdf" gives a name taken from the file and the folder "C:\Data".
                if (databaseName.Contains(Path.DirectorySeparatorChar.ToString()))
                {
                    databaseFileName = databaseName;
                    databaseName = SqlLocalServer.ExtractDbNameFromFileName(databaseFileName);
                }
                else
                {
                    // Existing attached databases keep their current file location; new ones fall
                    // back to LocalDbPath.
                    if (!isNew && SqlLocalServer.IsDatabaseConnected(databaseName))
                        databaseFileName = LookupDatabaseFileName(databaseName, false);
                }

                if (!string.IsNullOrWhiteSpace(databaseFileName))
                    pathToDatabaseFiles = SqlLocalServer.ExtractDbPathFromFileName(databaseFileName);
                else
                    pathToDatabaseFiles = LocalDbPath;

                return true;
            }

            // No name, but using file path
            databaseName = SqlLocalServer.ExtractDbNameFromFileName(databaseFileName);
            pathToDatabaseFiles = SqlLocalServer.ExtractDbPathFromFileName(databaseFileName);

            return SqlLocalServer.ErrorCheck(databaseName);
        }

        public BtDataSet LoadBtDataSetForTable(string tableName)
        {
            return _database.LoadBtDataSetForTable(tableName);
        }

        public DataSet LoadDataSetForTable(string tableName)
        {
            return _database.LoadDataSetForTable(tableName);
        }

        public bool CreateTable(DataTable schema)
        {
            return _database.CreateTable(schema);
        }

        public bool DeleteTable(string tableName)
        {
            return _database.DeleteTable(tableName);
        }

        public DataTable LoadTableData(string tableName)
        {
            return _database.LoadTableData(tableName);
        }

        public bool LoadTableData(DataTable theData)
        {
            return _database.LoadTableData(theData);
        }

        public bool RenameTable(string oldName, string newName)
        {
            return _database.RenameTable(oldName, newName);
        }

        public bool ReplaceTableData(DataTable theData)
        {
            return _database.ReplaceTableData(theData);
        }

        public bool SaveTableData(DataTable theData)
        {
            return _database.SaveTableData(theData);
        }

        public bool TableExists(string tableName)
        {
            return _database.TableExists(tableName);
        }

        public List<string> ListTables()
        {
            return _database.ListTables();
        }
    }
}
