using System;
using System.Data.Common;
using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    /// <summary>
    /// Implements a class that can create and parse the database connection string.
    /// </summary>
    public class DataBuilderDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        /// <summary>
        /// Type describing a type of connection string related error.
        /// </summary>
        public enum DataBuilderDbConnectionStringErrorCode
        {
            /// <summary>
            /// Indicates that the cause of the error could not be determined.
            /// </summary>
            Unknown,
            /// <summary>
            /// Indicates there is no error, used as a default condition.
            /// </summary>
            None,
            /// <summary>
            /// Indicates there was no Data Source provided.
            /// </summary>
            DataSourceMissing
        }

        #region Public Constants

        /// <summary>
        /// Key for the data source portion of the connection string.
        /// </summary>
        public const string DataSourceKey = "Data Source";

        /// <summary>
        /// Key for the attached DB filename portion of the connection string.
        /// </summary>
        public const string AttachDbFileNameKey = "AttachDBFilename";

        #endregion

        public DataBuilderDbConnectionStringBuilder()
        {
            ConnectionStringErrorCode = DataBuilderDbConnectionStringErrorCode.None;
        }

        public DataBuilderDbConnectionStringBuilder(string connectionString) : this()
        {
            ConnectionStringErrorCode = DataBuilderDbConnectionStringErrorCode.None;
            ConnectionString = connectionString;
        }

        #region Public properties

        public string DataSource
        {
            get
            {
                // AttachDBFilename takes priority over Data Source when both keys are present. The
                // setter writes to the same key the getter reads.
                var key = ContainsKey(AttachDbFileNameKey) ? AttachDbFileNameKey : DataSourceKey;
                return ContainsKey(key) ? this[key] as string : string.Empty;
            }
            set
            {
                var key = ContainsKey(AttachDbFileNameKey) ? AttachDbFileNameKey : DataSourceKey;
                // An empty or blank value removes the key instead of storing an empty string.
                if (string.IsNullOrWhiteSpace(value)) { Remove(key); }
                else { this[key] = value; }
            }
        }

        public DataBuilderDbConnectionStringErrorCode ConnectionStringErrorCode { get; private set; }

        public string DatabaseName
        {
            get
            {
                // For example, "C:\db\Parts.mdf" gives "Parts". Null is returned when there is no
                // data source.
                return string.IsNullOrWhiteSpace(DataSource) ? null : System.IO.Path.GetFileNameWithoutExtension(DataSource);
            }
        }

        #endregion

        #region Public methods

        public bool IsConnectionStringValid()
        {
            // An empty string returns false without setting the error code, so the code keeps its
            // earlier value.
            if (string.IsNullOrEmpty(ConnectionString)) { return false; }
            // DataSource is read from either key, so either one makes the string valid.
            if (!ContainsKey(DataSourceKey) && !ContainsKey(AttachDbFileNameKey)) { ConnectionStringErrorCode = DataBuilderDbConnectionStringErrorCode.DataSourceMissing; return false; }
            ConnectionStringErrorCode = DataBuilderDbConnectionStringErrorCode.None;
            return true;
        }

        #endregion
    }
}
