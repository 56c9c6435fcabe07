namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Enumerates the possible date formats.
    /// </summary>
    public enum DateFormatOptionEnum
    {
        /// <summary>
        /// mm/dd/yyyy: 4/1/2018.
        /// </summary>
        General,
        /// <summary>
        /// Thursday, April 11, 2018.
        /// </summary>
        LongDate,
        /// <summary>
        /// mm/dd/yyyy: 4/11/2018.
        /// </summary>
        ShortDate
    }

}
