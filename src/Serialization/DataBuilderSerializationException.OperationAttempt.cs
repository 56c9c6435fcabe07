using System;

namespace Seagull.Data.DataBuilder.Serialization
{
    /// <summary>
    /// Exception thrown when the DataBuilder database serializer encounters a fatal error.
    /// </summary>
    public partial class DataBuilderSerializationException
    {
        /// <summary>
        /// Exception to indicate that the db encountered a fatal error.
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="fileOperation">the attempt file operation</param>
        public DataBuilderSerializationException(string message, OperationType fileOperation) : base(message)
        {
            // This records which file operation was being attempted when the error happened, so
            // callers can respond to open and save failures differently.
            OperationAttempt = fileOperation;
        }

        /// <summary>
        /// Gets the file operation being run
        /// </summary>
        public OperationType OperationAttempt { get; }
    }
}
