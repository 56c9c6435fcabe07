/*
 * Wraps SQL Server access over Windows integrated security. SqlConnector owns one lazily opened
 * SqlConnection, and SqlDatabase builds table-level operations on it: load, create, clear, delete,
 * rename, bulk save, existence check and listing. Each SqlDatabase call first validates the
 * server, database and table name, then opens its own SqlConnector in a using block, so the
 * connection is released when the call returns. Bad input and unexpected errors surface as
 * DataBuilderDatabaseException, while an unopened connection or an unknown table gives false or
 * null. Loading a table layers its schema, column defaults and index flags onto a DataTable before
 * the rows are filled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder.SqlServer
{
    /// <summary>
    /// Holds at most one SqlConnection at a time. Connect creates and opens it, and Close or
    /// Dispose releases it. Server and DatabaseName come from SqlConnectable and must be set before
    /// Connect.
    /// </summary>
    public class SqlConnector : SqlConnectable, IDisposable {
        public bool IsOpen { get {
            // False both before the first Connect and after Close, because Close sets the field
            // back to null.
            return _connection == null ? false : _connection.State.HasFlag(ConnectionState.Open);
        } }

        /// <summary>
        /// Leaves Server unset, so CreateConnection returns null until a server name is assigned.
        /// </summary>
        public SqlConnector(string databaseName)
        {
            DatabaseName = databaseName;
        }

        public SqlConnector(string serverName, string databaseName)
            : this(databaseName)
        {
            Server = serverName;
        }

        /// <summary>
        /// Reuses the current connection while it is open; otherwise it builds a new one and opens
        /// it. With a blank Server, CreateConnection returns null and the Open call throws, so the
        /// caller gets the ProviderError wrapping instead of a connection.
        /// </summary>
        public SqlConnection Connect()
        {
            try
            {
                // is the internal connection object connected?
                if ((_connection != null) && (_connection.State.HasFlag(ConnectionState.Open)))
                {
                    // just return it
                    return _connection;
                }
                // create the connection
                _connection = CreateConnection();
                // and open it
                _connection.Open();
            }
            catch (SqlException e)
            {
                // Only SQL Server errors are logged here. This catch must stay ahead of the
                // general catch below, or it would never be reached.
                _logger.Error(e.Message);
                // Errors raised by SQL Server are wrapped with error code None, unlike the
                // ProviderError code used for all other failures.
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
            catch (Exception e)
            {
                // Any non-SQL failure is wrapped as ProviderError without being logged, including
                // the null connection produced by a blank server name.
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.ProviderError);
            }
            // Reached only after a new connection has opened successfully; the reuse path has
            // already returned above.
            return _connection;
        }

        /// <summary>
        /// Safe to call repeatedly. After the first call the field is null and later calls return
        /// at once.
        /// </summary>
        public void Close()
        {   // dude, we don't have one to close
            if (_connection == null)
                return;
            // close it if it's open
            if (_connection.State.HasFlag(ConnectionState.Open))
                _connection.Close();
            // not sure this is needed
            _connection.Dispose();
            // Clearing the reference makes IsOpen report false and makes the next Connect build a
            // fresh connection instead of reusing a disposed one.
            _connection = null;
        }

        /// <summary>
        /// Builds a connection string from Server and DatabaseName using integrated security, and
        /// does not open it.
        /// </summary>
        public SqlConnection CreateConnection()

        {
            // A blank server name yields null rather than an exception, so Connect relies on the
            // later Open call to fail.
            if (string.IsNullOrWhiteSpace(Server))
                return null;
            var builder = new SqlConnectionStringBuilder();
            builder.DataSource = Server;
            builder.IntegratedSecurity = true;
            // An empty database name leaves InitialCatalog unset, so the login's default database
            // is used.
            if (!string.IsNullOrEmpty(DatabaseName))
                builder.InitialCatalog = DatabaseName;
            return new SqlConnection(builder.ConnectionString);
        }

        #region Implementation

        /// <summary>
        /// Set once by Dispose(bool), so a repeated Dispose, or the finalizer running after
        /// Dispose, does nothing more.
        /// </summary>
        private bool _isDisposed;
        private SqlConnection _connection;
        private static readonly Log _logger = new Log();

        /// <summary>
        /// Releases the connection, then suppresses the finalizer because there is nothing left for
        /// it to do.
        /// </summary>
        public void Dispose()
        {
            // Dispose of unmanaged resources.
            Dispose(true);
            // Suppress finalization.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Passes false, so the finalizer never touches the SqlConnection, which may already have
        /// been finalized itself.
        /// </summary>
        ~SqlConnector() {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        /// <summary>
        /// Only the explicit Dispose path (true) closes the connection. Both paths mark the object
        /// as disposed.
        /// </summary>
        protected virtual void Dispose(bool canDisposeManaged)
        {
            if (_isDisposed)
                return;

            if (canDisposeManaged)
            {
                Close();
            }

            _isDisposed = true;
        } 

        #endregion
    }

    /// <summary>
    /// Table-level operations against one database. Every public method here opens a short-lived
    /// SqlConnector, so no connection state survives between calls.
    /// </summary>
    public class SqlDatabase : SqlConnectable {

        /// <summary>
        /// Returns the name that BtDataSet uses for its column-properties table. LoadTableData
        /// treats a table with this name specially.
        /// </summary>
        public static string ColumnPropertiesTableName {
            get { return BtDataSet.BtColumnPropertiesTableName; }
        }

        public static string TablePropertiesTableName {
            get { return BtDataSet.BtTablePropertiesTableName; }
        }

        public static string DatabasePropertiesTableName {
            get { return BtDataSet.BtDatabasePropertiesTableName; }
        }

        /// <summary>
        /// Returns a fixed width of 50.
        /// </summary>
        public static int DefaultStringColumnWidth
        {
            get
            {
                return 50;
            }
        }

        /// <summary>
        /// 8000 is the largest length SQL Server accepts for a varchar(n) or varbinary(n) column
        /// short of MAX.
        /// </summary>
        public static int MaxStringColumnWidth
        {
            get
            {
                return 8000;
            }
        }

        /// <summary>
        /// Passed to SqlBulkCopy by SaveTableData. A value of 0 sends all rows in one batch.
        /// </summary>
        public int BatchSize { get; set; }

        public SqlDatabase(string databaseName)
        {
            DatabaseName = databaseName;
            // Every instance starts with batches of 500 rows; the two-argument constructor
            // inherits this through the chained call.
            BatchSize = 500;
        }

        public SqlDatabase(string serverName, string databaseName)
            : this(databaseName)
        {
            Server = serverName;
        }

        #region Public API: info, setters, getters, create/destroy, data transfer, etc
        /// <summary>
        /// Runs one select and maps up to three result sets into a BtDataSet. The first is named
        /// after the table, the second after the table-properties table, and the third after the
        /// column-properties table. Returns null when the connection did not open or the table does
        /// not exist.
        /// </summary>
        public BtDataSet LoadBtDataSetForTable(string tableName)
        {
            // basic error checking
            if (!ErrorCheck(tableName))
                return null;
            var theDataSet = new BtDataSet();
            // set up the query
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return null;
                    // is the table one we know about?
                    if (!ExecTableExistsSql(connection, tableName))
                        return null;
                    using (var theAdapter =
                        new SqlDataAdapter(string.Format(SqlKeyWords.SelectFormat, tableName), connection))
                    {
                        // Each result set of a multi-statement batch arrives as Table, Table1 and
                        // Table2 in that order. These mappings give the extra sets the property
                        // table names that BtDataSet expects.
                        theAdapter.TableMappings.Add(@"Table", tableName);
                        theAdapter.TableMappings.Add(@"Table1", TablePropertiesTableName);
                        theAdapter.TableMappings.Add(@"Table2", ColumnPropertiesTableName);
                        // and then execute it:
                        theAdapter.Fill(theDataSet);
                    }
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                // Exceptions that are already DataBuilderDatabaseException, such as validation
                // failures from a nested call, pass through without being wrapped a second time.
                throw theException;
            }
            catch (Exception e)
            {
                // Any other failure is logged through an assertion and then wrapped with error
                // code None. Every public method below follows this same pattern.
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
            return theDataSet;
        }

        /// <summary>
        /// Returns a DataSet holding only the fully loaded table, or null if the table name is
        /// invalid or loading returned nothing.
        /// </summary>
        public DataSet LoadDataSetForTable(string tableName)
        {
            // basic error checking
            if (!ErrorCheck(tableName))
                return null;
            var theTable = LoadTableData(tableName);
            if (theTable == null)
                return null;
            // The collection initializer calls Tables.Add, so the DataTable becomes owned by this
            // new DataSet and cannot be added to another one.
            return new DataSet { Tables = { theTable } };
        }

        /// <summary>
        /// Creates the table from the schema's name and columns through SqlGenerator. No existence
        /// check runs first, so a clash with an existing table surfaces as a wrapped SQL exception.
        /// </summary>
        public bool CreateTable(DataTable schema)
        {
            if (!ErrorCheck(schema))
                return false;
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return false;
                    var cmd = connection.CreateCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = SqlGenerator.GenerateCreateTableSql(schema);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }

        /// <summary>
        /// Returns false without running any SQL when the table is not found. ReplaceTableData
        /// depends on this.
        /// </summary>
        public bool ClearTable(string tableName)
        {
            // basic error checking
            if (!ErrorCheck(tableName))
                return false;
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return false;
                    // is the table one we know about?
                    if (!ExecTableExistsSql(connection, tableName))
                        return false;
                    var cmd = connection.CreateCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = SqlGenerator.GenerateClearTableSql(tableName);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }

        /// <summary>
        /// Same flow as ClearTable, but runs the delete-table statement from SqlGenerator.
        /// </summary>
        public bool DeleteTable(string tableName)
        {
            // basic error checking
            if (!ErrorCheck(tableName))
                return false;
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return false;
                    // is the table one we know about?
                    if (!ExecTableExistsSql(connection, tableName))
                        return false;
                    var cmd = connection.CreateCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = SqlGenerator.GenerateDeleteTableSql(tableName);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }

        /// <summary>
        /// Creates an empty DataTable named after the table and fills it through the overload
        /// below. The bool that overload returns is not passed on.
        /// </summary>
        public DataTable LoadTableData(string tableName)
        {
            // basic error checking
            if (!ErrorCheck(tableName))
                return null;
            var theData = new DataTable(tableName);
            LoadTableData(theData);
            return theData;
        }

        /// <summary>
        /// Builds the DataTable in a fixed order: source schema first, then default values, then
        /// unique and index flags, and only then the rows. The flags must be set before Fill so the
        /// constraints they add apply to the loaded rows.
        /// </summary>
        public bool LoadTableData(DataTable theData)
        {
            // basic error checking
            if (!ErrorCheck(theData))
                return false;
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return false;
                    using (var theCommand = connection.CreateCommand())
                    {
                        theCommand.CommandType = CommandType.Text;
                        theCommand.CommandText =
                            SqlGenerator.GenerateSelectAllSql(theData.TableName);
                        using (var theAdapter = new SqlDataAdapter(theCommand))
                        {
                            theAdapter.SelectCommand = theCommand;
                            // SchemaType.Source copies column types, primary key and constraints
                            // from the database without renaming anything.
                            theAdapter.FillSchema(theData, SchemaType.Source);
                            UpdateColumnProperties(connection, theData);
                            ListColumnIndexes(connection, theData);
                            // ListColumnIndexes marks every primary-key or unique-indexed column
                            // as unique on its own. In this table a key covering both name columns
                            // would then make Fill reject rows that share only one of the values,
                            // so the flag is cleared for these two columns. The name match ignores
                            // case.
                            if (theData.TableName.Equals(ColumnPropertiesTableName))
                            {
                                var col =
                                    theData.Columns.Cast<DataColumn>()
                                        .FirstOrDefault(c => string.Compare(c.ColumnName,
                                            SqlKeyWords.TableNameColumnName, true) == 0);
                                if (col != null)
                                {
                                    col.Unique = false;
                                }
                                col = theData.Columns.Cast<DataColumn>()
                                    .FirstOrDefault(c => string.Compare(c.ColumnName,
                                        SqlKeyWords.ColumnNameColumnName, true) == 0);
                                if (col != null)
                                {
                                    col.Unique = false;
                                }    
                            }
                            // Runs the same select-all command to load the rows into the schema
                            // prepared above.
                            theAdapter.Fill(theData);
                        }
                    }
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
            return true;
        }

        /// <summary>
        /// Only the old name is checked for existence. A clash on the new name surfaces as a
        /// wrapped SQL exception.
        /// </summary>
        public bool RenameTable(string oldName, string newName)
        {
            // basic error checking
            if (!ErrorCheck(oldName) || !ErrorCheck(newName))
                return false;
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return false;
                    // is the table one we know about?
                    if (!ExecTableExistsSql(connection, oldName))
                        return false;
                    var cmd = connection.CreateCommand();
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = SqlGenerator.GenerateRenameTableSql(oldName, newName);
                    cmd.ExecuteNonQuery();
                    return true;
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }

        /// <summary>
        /// The clear and the save run on separate connections with no shared transaction, so a
        /// failed save leaves the table cleared. A table that does not exist makes ClearTable
        /// return false, and nothing is saved.
        /// </summary>
        public bool ReplaceTableData(DataTable theData)
        {
            // basic error checking
            if (!ErrorCheck(theData))
                return false;
            // Replace is Clear + Save
            if (!ClearTable(theData.TableName))
                return false;
            return SaveTableData(theData);
        }

        /// <summary>
        /// Bulk-inserts every row of the DataTable into the table of the same name in the dbo
        /// schema, and returns true once WriteToServer completes.
        /// </summary>
        public bool SaveTableData(DataTable theData)
        {
            // basic error checking
            if (!ErrorCheck(theData))
                return false;
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return false;
                    // SqlBulkCopy opens its own connection from the connection string; the
                    // connector's connection only confirms that the server is reachable.
                    // KeepIdentity writes the DataTable's identity values as they are instead of
                    // letting the server generate them. No column mappings are added, so columns
                    // are matched by position and the DataTable's column order must match the
                    // destination.
                    using (var theCopier = new SqlBulkCopy(connection.ConnectionString, SqlBulkCopyOptions.KeepIdentity))
                    {
                        // With a table name of Orders, this produces dbo.[Orders]. A name that
                        // already contains a bracket is used as given.
                        theCopier.DestinationTableName = @"dbo." + SqlNameOf(theData.TableName);
                        theCopier.BatchSize = BatchSize;
                        // and transfer the data
                        theCopier.WriteToServer(theData);
                        return true;
                    }
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }

        /// <summary>
        /// Returns true only when the existence query yields an integer greater than zero.
        /// </summary>
        public bool TableExists(string tableName)
        {
            // basic error checking
            if (!ErrorCheck(tableName))
                return false;
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return false;
                    return ExecTableExistsSql(connection, tableName);
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }

        /// <summary>
        /// Returns the base tables of the connected database, or null instead of an empty list when
        /// none remain after filtering.
        /// </summary>
        public List<string> ListTables()
        {
            // basic error checking
            if (!ErrorCheckBase())
                return null;
            try
            {
                using (var cs = new SqlConnector(Server, DatabaseName))
                {
                    var connection = cs.Connect();
                    // not connected?
                    if (!cs.IsOpen)
                        return null;
                    // The single restriction is the catalog, so the schema query returns only
                    // tables and views of the current database.
                    var theSchema = connection.GetSchema(SqlKeyWords.TablesCollectionName,
                        new[] { connection.Database });
                    // nothing could have been returned.
                    if ((theSchema == null) || (theSchema.Rows.Count < 1))
                        return null;
                    var theList = new List<string>();
                    // go through all of the rows, add the tables that are NOT views.
                    foreach (DataRow row in theSchema.Rows)
                    {
                        // TABLE_TYPE: ('BASE TABLE' | 'VIEW')
                        if (row[SqlKeyWords.TableType].ToString() != SqlKeyWords.BaseTable)
                            continue;
                        var theTableName = row[SqlKeyWords.TableName].ToString();
                        // Skips names that begin with spt_ (case-sensitive) or msreplication (any
                        // case). For example, spt_values and MSreplication_options are dropped,
                        // but Spt_x is kept.
                        if (theTableName.StartsWith(@"spt_") ||
                            theTableName.ToLower().StartsWith(@"msreplication"))
                            continue;
                        theList.Add(theTableName);
                    }
                    return (theList.Count > 0) ? theList : null;
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }
        #endregion
        #region Implementation
        /// <summary>
        /// Copies each column's default value reported by the server onto the matching DataColumn.
        /// Null arguments or a null schema are logged and ignored rather than thrown.
        /// </summary>
        private void UpdateColumnProperties(System.Data.Common.DbConnection connection, DataTable table)
        {
            // DDD: just log 
            if ((connection == null) || (table == null))
            {
                _logger.Assert(false, @"invalid parameter");
                return;
            }
            try
            {
                // get the data about the distinct columns in the given table.
                var theSchema = connection.GetSchema(SqlKeyWords.ColumnsCollectionName,
                    new[] { connection.Database, null, table.TableName, null });
                // DDD: just log and return
                if (theSchema == null)
                {
                    _logger.Assert(false, string.Format(@"null Schema Result for Table: {0}", table.TableName));
                    return;
                }
                // just a list
                IList<DataColumn> theColumns = table.Columns.Cast<DataColumn>().ToList();
                foreach (DataRow row in theSchema.Rows)
                {
                    if (row == null)
                        continue;
                    // Rows with no column name are skipped, as are names that do not exactly match
                    // a DataColumn. This match is case-sensitive, unlike the one in
                    // ListColumnIndexes.
                    var columnNameObject = row[SqlKeyWords.ColumnName];
                    if ((columnNameObject == null) || (DBNull.Value == columnNameObject))
                        continue;
                    // convert it to string
                    var columnName = columnNameObject.ToString();
                    // look up the column by its name
                    var theColumn = theColumns.FirstOrDefault(c => string.Compare(c.ColumnName, columnName) == 0);
                    // not found? Ignore!
                    if (theColumn == null)
                        continue;
                    // finally, pick up the default value
                    var defaultValueObject = row[SqlKeyWords.ColumnDefault];
                    // is it legal?
                    if ((defaultValueObject != null) && (DBNull.Value != defaultValueObject))
                    {
                        // well, formatting: default values are in parenthesis, let's get rid of that:
                        theColumn.DefaultValue = SqlGenerator.UnParenthesizeName(defaultValueObject.ToString());
                    }
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }

        /// <summary>
        /// Retrieves and tags indexed columns on a table
        /// </summary>
        private void ListColumnIndexes(System.Data.Common.DbConnection connection, DataTable theTable)
        {
            // DDD: just log 
            if ((connection == null) || (theTable == null))
            {
                _logger.Assert(false, @"invalid parameter");
                return;
            }
            // just a list of columns in the table
            IList<DataColumn> theColumns = theTable.Columns.Cast<DataColumn>().ToList();
            // query for and process list of indexed columns
            try
            {
                using (var theCommand = connection.CreateCommand() as SqlCommand)
                {
                    var theIndexesTable = new DataTable();
                    // set up the query
                    theCommand.CommandType = CommandType.Text;

                    // The column names for schema, table, unique flag and column name, plus the
                    // table name, are filled into the ListIndexesSql template. The loop below
                    // reads the result by the same unique and column-name keys.
                    theCommand.CommandText = string.Format(SqlKeyWords.ListIndexesSql,
                        SqlKeyWords.SchemaColumnName,
                        SqlKeyWords.TableNameColumnName,
                        SqlKeyWords.UniqueColumnName,
                        SqlKeyWords.ColumnNameColumnName,
                        theTable.TableName);
                    // and then execute it:
                    using (var theAdapter = new SqlDataAdapter(theCommand))
                    {
                        theAdapter.SelectCommand = theCommand;
                        theAdapter.Fill(theIndexesTable);
                        foreach (DataRow row in theIndexesTable.Rows)
                        {
                            // get the data so we know what we are doing
                            var columnName = row[SqlKeyWords.ColumnNameColumnName] as string;
                            // should have the name of the column or else reject it
                            if (string.IsNullOrWhiteSpace(columnName))
                                continue;
                            // Index column names are matched without regard to case.
                            var theColumn = theColumns.FirstOrDefault(
                                c => string.Compare(c.ColumnName, columnName, true) == 0);
                            if (theColumn == null)
                                continue;
                            // A unique index sets Unique, which adds a UniqueConstraint to the
                            // DataTable. Any other index only calls Indexed(true) on the column.
                            if ((bool)(row[SqlKeyWords.UniqueColumnName]))
                            {
                                theColumn.Unique = true;
                            }
                            else
                            {
                                theColumn.Indexed(true);
                            }
                        }
                    }
                }
                // Every primary-key column is marked unique on its own, even when the key has
                // several columns. LoadTableData clears this flag again for the two name columns
                // of the column-properties table.
                if (theTable.PrimaryKey != null)
                {
                    foreach (var pkColumn in theTable.PrimaryKey)
                    {
                        var theColumn = theColumns.FirstOrDefault(c => c.ColumnName.Equals(pkColumn.ColumnName));
                        if (theColumn != null)
                        {
                            theColumn.Unique = true;
                        }
                    }
                }
            }
            catch (DataBuilderDatabaseException theException)
            {
                throw theException;
            }
            catch (Exception e)
            {
                _logger.Assert(false, e.Message);
                throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
            }
        }

        /// <summary>
        /// Wraps a name in square brackets unless it already contains one anywhere. For example,
        /// Orders becomes [Orders], while [Orders] and dbo.[Orders] are returned unchanged. A blank
        /// name is logged and gives null.
        /// </summary>
        public static string SqlNameOf(string databaseOrTableOrColumnName)
        {
            if (string.IsNullOrWhiteSpace(databaseOrTableOrColumnName))
            {
                _logger.Assert(@"Invalid Table/Column name");
                return null;
            }

            return (databaseOrTableOrColumnName.Contains('[')) ? databaseOrTableOrColumnName : 
                (@"[" + databaseOrTableOrColumnName + @"]");
        }

        /// <summary>
        /// Either throws or returns true. Because of this, callers' return-false and return-null
        /// branches after validation never run, and bad input always reaches the caller as an
        /// exception carrying a specific error code.
        /// </summary>
        private bool ErrorCheckBase()
        {
            if (string.IsNullOrWhiteSpace(Server))
            {
                _logger.Assert(false, @"Invalid Server name");
                throw new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidServer);
            }
            if (string.IsNullOrWhiteSpace(DatabaseName))
            {
                _logger.Assert(false, @"Invalid Database name");
                throw new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidDatabaseName);
            }
            return true;
        }

        /// <summary>
        /// Checks the server and database, then requires a non-null table with a non-blank
        /// TableName, throwing InvalidParameter or InvalidTableName respectively.
        /// </summary>
        private bool ErrorCheck(DataTable table)
        {
            // basic error checking
            if (!ErrorCheckBase())
                return false;
            if (table == null)
            {
                _logger.Assert(false, @"null table");
                throw new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidParameter);
            }
            if (string.IsNullOrWhiteSpace(table.TableName))
            {
                _logger.Assert(false, @"invalid table name");
                throw new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidTableName);
            }
            return true;
        }

        /// <summary>
        /// Checks the server and database, then rejects a blank table name with InvalidTableName.
        /// </summary>
        private bool ErrorCheck(string tableName)
        {
            // basic error checking
            if (!ErrorCheckBase())
                return false;
            if (string.IsNullOrWhiteSpace(tableName))
            {
                _logger.Assert(false, @"invalid table name");
                throw new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidTableName);
            }
            return true;
        }

        /// <summary>
        /// Runs SqlGenerator's existence query on an already open connection and reads its single
        /// scalar. A null, DBNull or non-integer result counts as missing, so a result of 1 gives
        /// true and 0 gives false.
        /// </summary>
        private bool ExecTableExistsSql(SqlConnection connection, string tableName)
        {
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = SqlGenerator.GenerateTableExistsSql(tableName);
                object scalarResult = cmd.ExecuteScalar();
                if ((scalarResult == null) || (scalarResult == DBNull.Value))
                    return false;
                int test;
                if (int.TryParse(scalarResult.ToString(), out test))
                {
                    return (test > 0);
                }
            }
            return false;

        }
        /// <summary>
        /// A logger separate from SqlConnector's, shared by every SqlDatabase instance and used for
        /// the assertion messages in this class.
        /// </summary>
        private static readonly Log _logger = new Log();
        #endregion
    }
}
