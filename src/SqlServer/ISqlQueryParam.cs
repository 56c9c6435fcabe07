namespace Seagull.Data.DataBuilder.SqlServer
{
    /// <summary>
    /// Describes how to get the formatted value of a query parameter and the underlying strong value.
    /// </summary>
    /// <typeparam name="T">The data type of the value.</typeparam>
    public interface ISqlQueryParam<T>
    {
        /// <summary>
        /// Gets or sets the strong type value of the parameter.
        /// </summary>
        T Value { get; set; }

        /// <summary>
        /// Returns the SQL-formatted string version of the value.
        /// </summary>
        /// <returns>The SQL-formatted string version of the value.</returns>
        string ToString();
    }

}
