/*
 * Exception type for serialization errors, offering the standard constructor set. The inner-only
 * overload reuses the inner exception's message, so passing null throws NullReferenceException.
 */
using System;

namespace Seagull.Data.DataBuilder.Serialization
{
    /// <summary>
    /// Supports Exception reporting from classes in the Serialization suite
    /// </summary>
    public partial class DataBuilderSerializationException : Exception
    {
        public DataBuilderSerializationException() : base()
        {
        }

        public DataBuilderSerializationException(string message)
            : base(message)
        {
        }

        public DataBuilderSerializationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public DataBuilderSerializationException(Exception inner)
            : base(inner.Message, inner)
        {
        }
    }
}
