using System.Data.Common;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    /// <summary>
    /// Client Provider Factory
    /// </summary>
    public class DataBuilderClientFactory : DbProviderFactory
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderClientFactory"/> class.
        /// </summary>
        public DataBuilderClientFactory() { }

        /// <summary>
        /// Creates an instance of class that implements the DbCommand class.
        /// </summary>
        /// <returns>
        /// A new instance of a DbCommand class.
        /// </returns>
        public override DbCommand CreateCommand()
        {
            // Each call returns a new command with no connection. A connection has to be assigned
            // and opened before the command can execute.
            return new DataBuilderDbCommand();
        }

        /// <summary>
        /// Creates an instance of a System.Data.Common.DbConnection class.
        /// </summary>
        /// <returns>
        /// A new instance of a System.Data.Common.DbConnection class.
        /// </returns>
        public override DbConnection CreateConnection()
        {
            // New connections start closed with an empty connection string. Set ConnectionString
            // and call Open before using it.
            return new DataBuilderDbConnection();
        }

        /// <summary>
        /// Creates an instance of class that implements the DbConnectionStringBuilder class.
        /// </summary>
        /// <returns>
        /// A newDbConnectionStringBuilder instance.
        /// </returns>
        public override DbConnectionStringBuilder CreateConnectionStringBuilder()
        {
            return new DataBuilderDbConnectionStringBuilder();
        }

        /// <summary>
        /// Creates an instance of class that implements the DbDataAdapter class.
        /// </summary>
        /// <returns>
        /// A DataBuilderDbDataAdapter instance.
        /// </returns>
        public override DbDataAdapter CreateDataAdapter()
        {
            // The adapter starts without a SelectCommand, and every Fill overload throws until one
            // is set.
            return new DataBuilderDbDataAdapter();
        }
    }
}
