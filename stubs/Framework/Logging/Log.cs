// Stand-in for the framework's logging library: a small working replacement written from its
// callers in this library. Messages go to System.Diagnostics.Trace.
using System.Diagnostics;

namespace Seagull.Framework.Logging
{
    /// <summary>
    /// Writes informational messages, errors and failed assertions to the trace listeners.
    /// A failed assertion is written and neither throws nor stops the program.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Writes the message when the condition is false.
        /// </summary>
        /// <param name="condition">The condition expected to hold.</param>
        /// <param name="format">The message, or a composite format string.</param>
        /// <param name="args">The values of the format string.</param>
        public void Assert(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                Write("Assert", format, args);
            }
        }

        /// <summary>
        /// Writes the message as a failed assertion.
        /// </summary>
        /// <param name="format">The message, or a composite format string.</param>
        /// <param name="args">The values of the format string.</param>
        public void Assert(string format, params object[] args)
        {
            Assert(false, format, args);
        }

        /// <summary>
        /// Writes an informational message.
        /// </summary>
        /// <param name="format">The message, or a composite format string.</param>
        /// <param name="args">The values of the format string.</param>
        public void Info(string format, params object[] args)
        {
            Write("Info", format, args);
        }

        /// <summary>
        /// Writes an error message.
        /// </summary>
        /// <param name="format">The message, or a composite format string.</param>
        /// <param name="args">The values of the format string.</param>
        public void Error(string format, params object[] args)
        {
            Write("Error", format, args);
        }

        private static void Write(string category, string format, object[] args)
        {
            string message = ((args == null) || (args.Length == 0)) ? format : string.Format(format, args);
            Trace.WriteLine(message, category);
        }
    }
}
