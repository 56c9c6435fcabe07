namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// The enumeration that indicates the database error, if any.
    /// </summary>
    public enum DataBuilderDatabaseErrorCode
    {
        /// <summary>
        /// There is no error.
        /// </summary>
        None,

        /// <summary>
        /// The database connection operation failed.
        /// </summary>
        ConnectionFailed,

        /// <summary>
        /// The server name speficiation is not valid.
        /// </summary>
        InvalidServer,

        /// <summary>
        /// The database name specification is not valid.
        /// </summary>
        InvalidDatabaseName,

        /// <summary>
        /// The table name specification is not valid.
        /// </summary>
        InvalidTableName,

        /// <summary>
        /// The desired database name cannot be used because it is already defined.
        /// </summary>
        DatabaseAlreadyExists,

        /// <summary>
        /// The desired database cannot be found.
        /// </summary>
        DatabaseDoesNotExist,

        /// <summary>
        /// The desired database already exists and is being used by a different session.
        /// </summary>
        DatabaseNameInUse,

        /// <summary>
        /// The desired database was produced by a newer version.
        /// </summary>
        DatabaseVersionNewerThanSupported,

        /// <summary>
        /// The desired table cannot be found.
        /// </summary>
        TableDoesNotExist,

        /// <summary>
        /// The desired server cannot be found.
        /// </summary>
        ServerNotFound,

        /// <summary>
        /// The server denied the login attempt.
        /// </summary>
        LoginFailure,

        /// <summary>
        /// Unable to access the desired file.
        /// </summary>
        FileAccessDenied,

        /// <summary>
        /// The desired file name is already in use by the application.
        /// </summary>
        FileNameInUse,

        /// <summary>
        /// The file type that was selected is not supported.
        /// </summary>
        InvalidFileType,

        /// <summary>
        /// Some parameter to an operation was not specified correctly.
        /// </summary>
        InvalidParameter,

        /// <summary>
        /// A general database provider error.
        /// </summary>
        ProviderError
    }

}
