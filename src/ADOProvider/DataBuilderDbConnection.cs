using Seagull.Data.DataBuilder.Properties;
using System;
using System.Data;
using System.Data.Common;
using Seagull.Framework.Extensions;
using Seagull.Framework.Logging;
using System.Linq;
using Seagull.Data.ClientBase;
using Seagull.Data.Core;
using Seagull.Data.DataBuilder.Serialization;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    /// <summary>
    /// Connection over either a database file named by the connection string or a BtDataSet held in
    /// memory (embedded). Schema and table access require Open first.
    /// </summary>
    public class DataBuilderDbConnection : DbConnection
    {
        /// <summary>
        /// See <see cref="DbConnection.ServerVersion"/>.
        /// </summary>
        public override string ServerVersion
        {
            get
            {
                return "11.2.3";
            }
        }

        /// <summary>
        /// Gets the connection string from the connection string builder.
        /// </summary>
        public override string DataSource
        {
            get { return _connectionStringBuilder.DataSource; }
        }

        /// <summary>
        /// Gets the Database Name from the connection string builder (the file name
        /// without extension).
        /// </summary>
        public override string Database
        {
            get { return _connectionStringBuilder.DatabaseName; }
        }

        /// <summary>
        /// Gets the query engine connection time out.
        /// </summary>
        public override int ConnectionTimeout
        {
            get { return 120; }
        }

        /// <summary>
        /// Gets or sets the connection string.
        /// </summary>
        public override string ConnectionString
        {
            get
            {
                return _connectionStringBuilder.ConnectionString;
            }
            set
            {
                _connectionStringBuilder.ConnectionString = value;
            }
        }

        /// <summary>
        /// Gets the state of the current connection.
        /// </summary>
        public override ConnectionState State
        {
            get { return _state; }
        }

        /// <summary>
        /// Gets the DbProviderFactory that is used to create new connections of this type.
        /// </summary>
        protected override DbProviderFactory DbProviderFactory
        {
            get
            {
                if (_factory == null)
                {
                    _factory = new DataBuilderClientFactory();
                }

                return _factory;
            }
        }

        private DataBuilderDbConnectionStringBuilder _connectionStringBuilder = new DataBuilderDbConnectionStringBuilder();

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderDbConnection"/> class.
        /// </summary>
        public DataBuilderDbConnection() : base() { }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderDbConnection"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public DataBuilderDbConnection(string connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderDbConnection"/> class.
        /// </summary>
        /// <param name="aDataSet">A data set.</param>
        public DataBuilderDbConnection(BtDataSet aDataSet)
        {
            _isFormatEmbeddedDatabase = true;

            if (aDataSet == null)
            {
                _logger.Assert(false, "NULL DataSet");
                return;
            }

            // The data source becomes the fixed text "Embedded" and the adapter wraps the given
            // data set directly; no file is read later. If aDataSet is null, the adapter stays
            // null and Open throws.
            _connectionStringBuilder.DataSource = "Embedded";
            _adapter = new BtDataSetAdapter(aDataSet);
        }

        /// <summary>
        /// Changes the database (not supported).
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
            _logger.Assert(false, "ChangeDatabase not supported");
        }

        /// <summary>
        /// Closes the connection and frees underlying data source resources.
        /// </summary>
        public override void Close()
        {
            // Only an open file connection changes state here. An embedded connection stays Open
            // after Close.
            if (_state != ConnectionState.Open)
            {
                return;
            }

            if (!_isFormatEmbeddedDatabase)
            {
                // Closes the underlying file (unlocks it)
                _fileSerializer?.Close();
                _state = ConnectionState.Closed;
            }
        }

        /// <summary>
        /// Returns a DataTable filled with the schema of table, view, column, and index informaiton.
        /// </summary>
        /// <returns></returns>
        public override DataTable GetSchema()
        {
            if (!State.HasFlag(ConnectionState.Open))
            {
                // This matches .Net (Ex FileFormatException) behavior
                throw new InvalidOperationException(Resources.ConnectionNotOpenErrorText);
            }

            return DataBuilderDbMetaData.GetSchemaCollections();
        }

        public override DataTable GetSchema(string collectionName)
        {
            if (string.IsNullOrWhiteSpace(collectionName))
            {
                throw new ArgumentException(Resources.ConnectionInvalidCollectionNameText);
            }

            // MetaDataCollection and DataSourceInformation are answered before the open check.
            // MetaDataCollection still requires an open connection through GetSchema();
            // DataSourceInformation does not.
            if (collectionName.Equals(DataBuilderMetaDataConstants.MetaDataCollection, StringComparison.OrdinalIgnoreCase))
            {
                return GetSchema();
            }

            if (collectionName.Equals(DataBuilderMetaDataConstants.DataSourceInformation, StringComparison.OrdinalIgnoreCase))
            {
                return DataBuilderDbMetaData.GetDataSourceInformation();
            }

            // The collections QueryEditor are interested in
            if (!collectionName.In(DataBuilderMetaDataConstants.TablesCollection, DataBuilderMetaDataConstants.ColumnsCollection, DataBuilderMetaDataConstants.PrimaryKeysCollection))
            {
                throw new ArgumentException(Resources.ConnectionInvalidCollectionNameText);
            }

            if (!State.HasFlag(ConnectionState.Open))
            {
                // This matches .Net (Ex FileFormatException) behavior
                throw new InvalidOperationException(Resources.ConnectionNotOpenErrorText);
            }


            if (collectionName.Equals(DataBuilderMetaDataConstants.TablesCollection, StringComparison.OrdinalIgnoreCase))
            {
                // With no restrictions, all table usage types are listed, and columns and keys
                // cover every table (null table name).
                return DataBuilderDbMetaData.GetTablesSchema(_adapter!.DataSource, TableUsageTypes.All);
            }

            if (collectionName.Equals(DataBuilderMetaDataConstants.ColumnsCollection, StringComparison.OrdinalIgnoreCase))
            {
                return DataBuilderDbMetaData.GetColumnsSchema(_adapter!, null);
            }

            return DataBuilderDbMetaData.GetPrimaryKeysSchema(_adapter!, null);
        }

        /// <summary>
        /// Given a specified database connection, and collection name, returns the schema collection for the
        /// specified database.
        /// </summary>
        /// <param name="collectionName"></param>
        /// <param name="restrictionValues"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="InvalidOperationException"></exception>
        public override DataTable GetSchema(string collectionName, string?[]? restrictionValues)
        {
            // The collections QueryEditor are interested in
            if (string.IsNullOrWhiteSpace(collectionName) ||
                (!collectionName.In(DataBuilderMetaDataConstants.TablesCollection, DataBuilderMetaDataConstants.ColumnsCollection, DataBuilderMetaDataConstants.PrimaryKeysCollection)))
            {
                throw new ArgumentException(Resources.ConnectionInvalidCollectionNameText);
            }

            if (!State.HasFlag(ConnectionState.Open))
            {
                // This matches .Net (Ex FileFormatException) behavior
                throw new InvalidOperationException(Resources.ConnectionNotOpenErrorText);
            }

            TableUsageTypes tableTypeRestriction = TableUsageTypes.All;
            string? tableName = null;

            // For Columns and PrimaryKeys, the first non-blank value is the table name and must
            // exist in the data set. For Tables, restrictionValues[0] must parse as a
            // TableUsageTypes name.
            if (restrictionValues?.Length > 0)
            {
                if (collectionName.Equals(DataBuilderMetaDataConstants.ColumnsCollection, StringComparison.OrdinalIgnoreCase) ||
                    collectionName.Equals(DataBuilderMetaDataConstants.PrimaryKeysCollection, StringComparison.OrdinalIgnoreCase))
                {
                    tableName = restrictionValues.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

                    if (!_adapter!.ContainsTable(tableName))
                    {
                        throw new ArgumentException(string.Format(Resources.ConnectionInvalidTableNameFormat, tableName));
                    }
                }
                else if (!Enum.TryParse<TableUsageTypes>(restrictionValues[0], out tableTypeRestriction))
                {
                    throw new ArgumentException(Resources.ConnectionInvalidTableTypeText);
                }
            }

            if (collectionName.Equals(DataBuilderMetaDataConstants.TablesCollection, StringComparison.OrdinalIgnoreCase))
            {
                return DataBuilderDbMetaData.GetTablesSchema(_adapter!.DataSource, tableTypeRestriction);
            }

            if (collectionName.Equals(DataBuilderMetaDataConstants.ColumnsCollection, StringComparison.OrdinalIgnoreCase))
            {
                // The table name found above is passed on as the table filter.
                return DataBuilderDbMetaData.GetColumnsSchema(_adapter!, tableName);
            }

            return DataBuilderDbMetaData.GetPrimaryKeysSchema(_adapter!, tableName);
        }

        /// <summary>
        /// Opens a database connection with the property settings Read from connection string.
        /// </summary>
        public override void Open()
        {
            // Opening an already open connection does nothing.
            if (State.HasFlag(ConnectionState.Open))
            {
                return;
            }

            if (_isFormatEmbeddedDatabase)
            {
                if (_adapter == null)
                {
                    throw new InvalidOperationException(Resources.EmbeddedConnectionInvalidStateError);
                }

                // An embedded connection only changes state here; its data is already in memory.
                _state = ConnectionState.Open;

            }
            else
            {
                if (string.IsNullOrWhiteSpace(ConnectionString))
                {
                    throw new InvalidOperationException(Resources.ConnectionStringInvalidErrorText);
                }

                // A legacy-format file is converted first. If that returns false, Open returns
                // without an exception and State stays Closed, so callers must check State.
                if (!DataBuilderDatabaseFileConverter.ConvertLegacyFileIfNecessary(_connectionStringBuilder.DataSource))
                {
                    return;
                }

                // Each open of a file connection gets a fresh, empty data set to receive the
                // schema; the adapter of an earlier open is released.
                _adapter?.Dispose();
                _adapter = new BtDataSetAdapter(new BtDataSet());

                if (_fileSerializer == null)
                {
                    // The serializer is created once and reused when the connection is reopened.
                    _fileSerializer = DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.Unknown);
                }

                DataBuilderDatabaseFile databaseFile = new DataBuilderDatabaseFile(new DataBuilderDatabaseLocation(_connectionStringBuilder.DataSource, false));

                // If OpenInput returns false, State stays Closed and no exception is raised.
                if (_fileSerializer!.OpenInput(databaseFile.DatabaseLocation, false))
                {
                    // Only the schema is read here. Row data is loaded one table at a time by
                    // LoadTable when a command runs.
                    try
                    {
                        _adapter.LoadSchema(_fileSerializer);
                    }
                    catch
                    {
                        // State stays Closed, so Close would not release the file: release it here.
                        _fileSerializer.Close();
                        throw;
                    }

                    _state = ConnectionState.Open;
                }
            }
        }

        /// <summary>
        /// Loads the table data from the file; does nothing for an embedded instance.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <exception cref="InvalidOperationException">Thrown when the connection is not Opens.</exception>
        /// <exception cref="ArgumentException">Thrown when the table name is invalid.</exception>
        internal void LoadTable(string tableName)
        {
            if (!State.HasFlag(ConnectionState.Open))
            {
                // This matches .Net (Ex FileFormatException) behavior
                throw new InvalidOperationException(Resources.ConnectionNotOpenErrorText);
            }

            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException(Resources.ConnectionInvalidTableNameText);
            }

            // Embedded tables already hold their rows, so there is nothing to load.
            if (_isFormatEmbeddedDatabase)
            {
                return;
            }

            if (_adapter == null || _fileSerializer == null)
            {
                _logger.Assert(false, "No Adapter or File Serializer");
                return;
            }

            _adapter!.LoadTableData(_fileSerializer, tableName);
        }

        /// <summary>
        /// Gets the table with the specified name.
        /// </summary>
        /// <param name="tableName">Name of the table.</param>
        /// <returns></returns>
        internal DataTable? GetTable(string tableName)
        {
            if (!State.HasFlag(ConnectionState.Open))
            {
                // This matches .Net (Ex FileFormatException) behavior
                throw new InvalidOperationException(Resources.ConnectionNotOpenErrorText);
            }

            if (string.IsNullOrWhiteSpace(tableName))
            {
                throw new ArgumentException(Resources.ConnectionInvalidTableNameText);
            }

            if (_adapter == null)
            {
                _logger.Assert(false, "No Adapter or");
                return null;
            }

            return _adapter!.GetTable(tableName);
        }



        /// <summary>
        /// See <see cref="DbConnection.BeginDbTransaction"/>.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Transactions are not supported; BeginTransaction would come back here.
            throw new NotSupportedException();
        }

        /// <summary>
        /// See <see cref="DbConnection.CreateDbCommand"/>.
        /// </summary>
        protected override DbCommand CreateDbCommand()
        {
            // Commands created here are already bound to this connection.
            return new DataBuilderDbCommand()
            {
                Connection = this
            };
        }

        /// <summary>
        /// See <see cref="DbConnection.Dispose"/>.
        /// </summary>
        public new void Dispose()
        {
            // base.Dispose() already calls Dispose(true); the _isDisposed flag makes the second
            // call return at once.
            base.Dispose();
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DataBuilderDbConnection"/> class.
        /// </summary>
        ~DataBuilderDbConnection()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the unmanaged resources used by an instance of the
        /// <see cref="DataBuilderDbConnection"/> class and optionally disposes
        /// the managed resources.
        /// </summary>
        /// <param name="canDisposeManaged">If true is passed, both managed
        /// and unmanaged resources can be disposed; if False is passed, only
        /// unmanaged resources can be disposed.</param>
        protected override void Dispose(bool canDisposeManaged)
        {
            // Makes repeated disposal, from either path, a no-op.
            if (_isDisposed)
            {
                return;
            }

            base.Dispose(canDisposeManaged);

            // The serializer and adapter are released only on explicit disposal, never from the
            // finalizer.
            if (canDisposeManaged)
            {
                // Closes first so the file is released before the serializer is disposed.
                Close();

                _fileSerializer?.Dispose();
                _adapter?.Dispose();

                _fileSerializer = null;
                _adapter = null;
            }

            _isDisposed = true;
        }

        private BtDataSetAdapter? _adapter;
        private IDataBuilderDatabaseSerializer? _fileSerializer = null;
        private bool _isFormatEmbeddedDatabase = false;
        private ConnectionState _state = ConnectionState.Closed;
        private static Log _logger = new Log();
        private DataBuilderClientFactory? _factory = null;
        private bool _isDisposed = false;

    }
}
