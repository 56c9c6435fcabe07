/*
 * Runs DataBuilder queries as a read-only command: only ExecuteDbDataReader does real work, while
 * parameters, Cancel, ExecuteNonQuery and ExecuteScalar assert and return defaults. A query first
 * needs a DataBuilderDbConnection assigned through Connection and opened. The text is then handed
 * to this command's query engine, which names the tables it needs. The first of those tables is
 * loaded through the connection, given to the engine with its column schema and executed, and the
 * engine is wrapped in a DataBuilderDbDataReader for the caller.
 */
using Seagull.Data.DataBuilder.Properties;
using Seagull.Data.Core;
using Seagull.Framework.Logging;
using System;
using System.Data.Common;
using System.Linq;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    public class DataBuilderDbCommand : DbCommand
    {
        /// <summary>
        /// See <see cref="DbCommand.CommandText"/>.
        /// </summary>
        public override string CommandText { get; set; }

        /// <summary>
        /// See <see cref="DbCommand.CommandTimeout"/>.
        /// </summary>
        public override int CommandTimeout { get; set; } = 120; // Second

        /// <summary>
        /// See <see cref="DbCommand.CommandType"/>.
        /// </summary>
        public override System.Data.CommandType CommandType { get; set; } = System.Data.CommandType.Text;
        /// <summary>
        /// See <see cref="DbCommand.DesignTimeVisible"/>.
        /// </summary>
        public override bool DesignTimeVisible { get; set; }

        /// <summary>
        /// See <see cref="DbCommand.UpdatedRowSource"/>.
        /// </summary>
        public override System.Data.UpdateRowSource UpdatedRowSource { get; set; }

        /// <summary>
        /// See <see cref="DbCommand.DbConnection"/>.
        /// </summary>
        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                // Only a DataBuilderDbConnection is kept; any other type, or null, asserts and
                // leaves the earlier connection in place, so Connection keeps returning it.
                if (value is DataBuilderDbConnection dataBuilderConnection)
                {
                    _connection = dataBuilderConnection;
                }
                else
                {
                    _logger.Assert(false, "Invalid DbConnection type");
                }
            }
        }

        /// <summary>
        /// See <see cref="DbCommand.DbParameterCollection"/>.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection
        {
            get
            {
                // Parameters reads this property, so callers get null after the assert.
                _logger.Assert(false, "Parameter Collection not yet supported");
                return null;
            }
        }

        /// <summary>
        /// See <see cref="DbCommand.DbTransaction"/>.
        /// </summary>
        protected override DbTransaction? DbTransaction { get; set; }

        /// <summary>
        /// See <see cref="DbCommand.Cancel"/>.
        /// </summary>
        public override void Cancel()
        {
            _logger.Assert(false, "Cancel not yet supported");
        }

        /// <summary>
        /// See <see cref="DbCommand.ExecuteNonQuery"/>.
        /// </summary>
        public override int ExecuteNonQuery()
        {
            _logger.Assert(false, "ExecuteNonQuery not yet supported");
            return 0;
        }

        /// <summary>
        /// See <see cref="DbCommand.ExecuteScalar"/>.
        /// </summary>
        public override object ExecuteScalar()
        {
            _logger.Assert(false, "ExecuteScalar not yet supported");
            return null;
        }

        /// <summary>
        /// See <see cref="DbCommand.Prepare"/>.
        /// </summary>
        public override void Prepare()
        {
        }

        /// <summary>
        /// See <see cref="DbCommand.CreateDbParameter"/>.
        /// </summary>
        protected override DbParameter CreateDbParameter()
        {
            _logger.Assert(false, "CreateDbParameter not yet supported");
            return null;
        }

        /// <summary>
        /// Executes the db data reader.
        /// </summary>
        /// <param name="behavior">The behavior.</param>
        /// <returns>A DbDataReader instance.</returns>
        /// <exception cref="System.InvalidOperationException">Thrown when the command is
        /// empty or connection is invalid.</exception>
        protected override DbDataReader ExecuteDbDataReader(System.Data.CommandBehavior behavior)
        {
            // Connection reads back _connection, so this checks the same object the engine is
            // prepared against below; a closed connection or blank text throws before any work is
            // done.
            if ((Connection == null) || (!Connection.State.HasFlag(System.Data.ConnectionState.Open)))
            {
                throw new InvalidOperationException(Resources.CommandInvalidConnectionText);
            }

            if (string.IsNullOrWhiteSpace(CommandText))
            {
                throw new InvalidOperationException(Resources.CommandEmptyCommandText);
            }

            try
            {
                bool isSchemaOnlyRequested = behavior.HasFlag(System.Data.CommandBehavior.SchemaOnly);

                // When the engine declines the text, nothing is loaded or executed, yet a reader
                // over the engine is still returned.
                if (_queryEngine.PrepareQuery(_connection!, CommandText!, isSchemaOnlyRequested))
                {
                    if (_queryEngine.RequiredTables.Count > 0)
                    {
                        // Only the first name in RequiredTables is loaded and added to the engine.
                        string tableToLoad = _queryEngine.RequiredTables.First<string>();
                        // A schema-only request skips loading row data but still hands the engine
                        // the table and its column schema, restricted to that one table, so the
                        // reader can describe the result columns.
                        if (!isSchemaOnlyRequested)
                        {
                            _connection!.LoadTable(tableToLoad);
                        }
                        _queryEngine.AddTable(_connection.GetTable(tableToLoad)!,
                            _connection.GetSchema(DataBuilderMetaDataConstants.ColumnsCollection, new string[] { tableToLoad })!);

                        _queryEngine.Execute();
                    }
                }
                return new DataBuilderDbDataReader(_queryEngine);
            }
            finally
            {
                // Runs on every exit, including exceptions, so with CloseConnection the connection
                // is already closed when the caller gets the reader.
                if (behavior.HasFlag(System.Data.CommandBehavior.CloseConnection))
                {
                    _connection!.Close();
                }
            }
        }

        private DataBuilderDbConnection? _connection;

        /// <summary>
        /// One engine per command, reused by each execution, so every reader this command returns
        /// wraps the same engine.
        /// </summary>
        private DataBuilderQueryEngine _queryEngine = new DataBuilderQueryEngine();

        private static Log _logger = new Log();
    }
}
