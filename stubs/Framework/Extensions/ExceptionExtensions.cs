// Stand-in for the framework's extension library: a small working replacement written from its
// callers in this library.
using System;
using System.Text;

namespace Seagull.Framework.Extensions
{
    /// <summary>
    /// Extensions on exceptions.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Joins the messages of the exception and of its inner exceptions into one line.
        /// </summary>
        public static string FlattenMessage(this Exception exception)
        {
            var builder = new StringBuilder();
            for (Exception e = exception; e != null; e = e.InnerException)
            {
                if (builder.Length > 0)
                {
                    builder.Append(" ");
                }
                builder.Append(e.Message);
            }
            return builder.ToString();
        }
    }
}
