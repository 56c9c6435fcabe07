namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Enumerates the number formats available.
    /// </summary>
    public enum NumberFormatOptionEnum
    {
        /// <summary>
        /// (General): shows the value as entered, e.g.: 1234.56.
        /// </summary>
	    General,
        /// <summary>
        /// (Currency): shows the value as a windows currency, e.g.: $1,234.56.
        /// </summary>
        Currency,
        /// <summary>
        /// (Decimal): as a float, with two decimals: e.g.: 123456.
        /// </summary>
        Decimal,
        /// <summary>
        /// (Integer): as an integer, rounds real numbers: 1235.
        /// </summary>
        Integer,
        /// <summary>
        /// (Percent): multiplies the value by 100 and adds a %-sign: 123456%.
        /// </summary>
        Percent,
        /// <summary>
        /// (Scientific): shows in scientific (exponential) notation, Examples: 1.23e3, 4.32E-2.
        /// </summary>
        Scientific
    }
}
