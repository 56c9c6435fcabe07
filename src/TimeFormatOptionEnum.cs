namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Enumerates the possible time formats
    /// </summary>
	public enum TimeFormatOptionEnum
    {
        /// <summary>
        /// hh:mm:ss AM/PM: e.g.: 3:15:51 PM.
        /// </summary>
        General,
        /// <summary>
        /// hh:mm:ss AM/PM: e.g.: 3:15:51 PM.
        /// </summary>
        LongTime,
        /// <summary>
        /// hh:mm AM/PM: e.g.: 3:15 PM.
        /// </summary>
        ShortTime
    }

}
