using System;
using System.Data.SqlClient;
using Seagull.Data.DataBuilder.Properties;

namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Exception thrown by Data Builder when errors occur.
    /// </summary>
    public class DataBuilderDatabaseException : Exception
    {
        #region Properties

        /// <summary>
        /// Error code describing nature of exception.
        /// </summary>
        public DataBuilderDatabaseErrorCode ErrorCode { get; set; }

        /// <summary>
        /// Shortcut for users to determine if an exception was thrown.
        /// </summary>
        public bool HasError
        {
            // An exception built with ErrorCode None still reports an error when it wraps a cause,
            // so callers can test one flag for both sources.
            get { return ((ErrorCode != DataBuilderDatabaseErrorCode.None) || (InnerException != null)); }
        }

        /// <summary>
        /// Name of data builder database to display in error messages.
        /// </summary>
        /// <remarks>
        /// This is the name that is displayed to the users with solutions stored to this database.
        /// It can be different from the file's primary database name if the user has renamed the file.
        /// </remarks>
        public string DatabaseName { get; set; }

        /// <summary>
        /// Name of data builder database file to display in error messages.
        /// </summary>
        /// <remarks>
        /// The aforementioned DatabaseName can be different from the file name.
        /// </remarks>
        public string FileSystemFileName { get; set; }

        /// <summary>
        /// Name of the database that is already loaded or is being used.
        /// </summary>
        public string InUseFileName { get; set; }

        #endregion Properties

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderDatabaseException"/> class with an error code.
        /// </summary>
        /// <param name="error"></param>
        public DataBuilderDatabaseException(DataBuilderDatabaseErrorCode error)
        {
            ErrorCode = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderDatabaseException"/> class
        /// with a specified error message and code.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="error"></param>
        public DataBuilderDatabaseException(string message, DataBuilderDatabaseErrorCode error)
            : base(message)
        {
            ErrorCode = error;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderDatabaseException" /> class with a specified error message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The inner exception.</param>
        /// <param name="error"></param>
        public DataBuilderDatabaseException(string message, Exception inner, DataBuilderDatabaseErrorCode error)
            : base(message, inner)
        {
            ErrorCode = error;

            // Runs after the error code is set, so a recognised SqlException number overrides the
            // caller's code. A non-SQL inner exception, or none, keeps the caller's code
            // unchanged.
            InterpretSqlError(InnerException as SqlException);
        }

        /// <summary>
        ///  Initializes a new instance of the <see cref="DataBuilderDatabaseException" /> class with the specified inner exception.
        /// </summary>
        /// <param name="inner"></param>
        /// <param name="error"></param>
        public DataBuilderDatabaseException(Exception inner, DataBuilderDatabaseErrorCode error = DataBuilderDatabaseErrorCode.None)
            : base(inner.Message, inner)
        {
            ErrorCode = error;

            // Same override as the message constructor. Inner must not be null, because
            // base(inner.Message, inner) reads it before this body runs.
            InterpretSqlError(InnerException as SqlException);
        }
        #endregion Construction

        #region Methods

        /// <summary>
        ///  Gets a message that describes the current exception message or error code if the message is not set.
        /// </summary>
        /// <returns></returns>
        public string GetErrorMessage()
        {
            bool fHasDatabase = !string.IsNullOrWhiteSpace(DatabaseName);
            bool fHasFileName = !string.IsNullOrWhiteSpace(FileSystemFileName);

            // With neither name known, no file-specific text can be built, so the raw Message is
            // returned whatever the code is.
            if (!fHasDatabase && !fHasFileName)
                { return Message; }

            switch (ErrorCode)
            {
                case DataBuilderDatabaseErrorCode.InvalidFileType:
                {
                    // The database name alone does not enable the invalid-file text, because that
                    // message names the file.
                    if (fHasFileName)
                        { return string.Format("{0} is not a valid Data Builder database file", FileSystemFileName); }

                    // Falls through to Message for this code when only the database name is set.
                    break;
                }
            }

            return Message;
        }

        /// <summary>
        /// Gets a message that describes the current exception error.
        /// </summary>
        /// <returns></returns>
        public string GetErrorCodeText()
        {
            switch (ErrorCode)
            {
                case DataBuilderDatabaseErrorCode.ConnectionFailed:
                    return
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorConnectionFailed;

                case DataBuilderDatabaseErrorCode.DatabaseNameInUse:
                    // Prefers the longer text when the conflicting file is known. Otherwise only
                    // DatabaseName fills the format, which may then show an empty name.
                    if (!string.IsNullOrWhiteSpace(InUseFileName))
                    {
                        return string.Format(
                            Seagull.Data.DataBuilder.Properties.Resources.DatabaseNameInUseWithFileFormat,
                            InUseFileName);
                    }

                    return string.Format(
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseNameInUseFormat, DatabaseName);

                case DataBuilderDatabaseErrorCode.DatabaseAlreadyExists:
                    return
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorDatabaseExists;

                case DataBuilderDatabaseErrorCode.FileAccessDenied:
                    return
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorFileAccessDenied;

                case DataBuilderDatabaseErrorCode.InvalidDatabaseName:
                    return
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorInvalidDatabaseName;

                case DataBuilderDatabaseErrorCode.InvalidFileType:
                    return
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorInvalidFileType;

                case DataBuilderDatabaseErrorCode.LoginFailure:
                    return
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorLoginFailure;

                case DataBuilderDatabaseErrorCode.ProviderError:
                    return
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorProvider;

                case DataBuilderDatabaseErrorCode.ServerNotFound:
                    return
                        Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorServerNotFound;

            }

            // Codes without their own case fall back to the generic unknown text. These include
            // None, TableDoesNotExist, DatabaseDoesNotExist and DatabaseVersionNewerThanSupported.
            return Seagull.Data.DataBuilder.Properties.Resources.DatabaseErrorUnknown;
        }
        #endregion Methods

        #region Helpers

        /// <summary>
        /// Maps a SqlException number, and sometimes its severity class, onto an error code. It
        /// replaces any code passed to the constructor, except for numbers 2 and -2 below a class
        /// of 20.
        /// </summary>
        private void InterpretSqlError(SqlException sqlEx)
        {
            if (sqlEx == null)
                { return; }

            // Error codes: http://msdn.microsoft.com/en-US/library/cc645603.aspx
            switch (sqlEx.Number)
            {
                //If a message is not explicitly checked here it will be considered a provider error.
                
                case 2: //login_error
                case -2: //ODBC_Timeout_Expired
                    // Numbers 2 and -2 count as a connection failure only at severity class 20. At
                    // any other class the caller's code stands.
                    if (sqlEx.Class == 20)
                        {  ErrorCode = DataBuilderDatabaseErrorCode.ConnectionFailed; }
                    break;

                // All four numbers are grouped as a login failure so the user sees one credentials
                // message.
                case 18452: //Login_Error_NT
                case 18456: //Login_Error_SQL
                case 18487:
                case 18488:
                    ErrorCode = DataBuilderDatabaseErrorCode.LoginFailure;
                    break;

                case 1801:
                    ErrorCode = DataBuilderDatabaseErrorCode.DatabaseAlreadyExists;
                    break;

                case 10034:
                case 2706:
                    ErrorCode = DataBuilderDatabaseErrorCode.TableDoesNotExist;
                    break;

                case 5120:
                case 5123:
                case 5133:
                    ErrorCode = DataBuilderDatabaseErrorCode.FileAccessDenied;
                    break;

                case 911:
                case 2520:
                case 2702:
                case 4060:
                case 5002:
                case 7821:
                case 7939:
                case 15010:
                case 37002:
                case 45143:
                    ErrorCode = DataBuilderDatabaseErrorCode.DatabaseDoesNotExist;
                    break;
                
                case 948:
                    ErrorCode = DataBuilderDatabaseErrorCode.DatabaseVersionNewerThanSupported;
                    break;

                default:
                    // Any unlisted negative number at class 20 is treated as an unreachable
                    // server. Every other unlisted number becomes ProviderError, so a SqlException
                    // never leaves the code at None.
                    if ((sqlEx.Class == 20) && (sqlEx.Number < 0))
                        { ErrorCode = DataBuilderDatabaseErrorCode.ServerNotFound; }
                    else
                    { ErrorCode = DataBuilderDatabaseErrorCode.ProviderError; }
                    break;
            }
        }
        #endregion Helpers
    }

}
