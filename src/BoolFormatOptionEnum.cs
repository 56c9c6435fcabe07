namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Enumerates the various bool value formats that can be applied to a field.
    /// </summary>
    public enum BoolFormatOptionEnum
    {
        /// <summary>
        /// True, False.
        /// </summary>
	    General,
        /// <summary>
        /// 1, 0.
        /// </summary>
        Checkbox,
        /// <summary>
        /// Yes, No.
        /// </summary>
        YesNo,
        /// <summary>
        /// On, Off.
        /// </summary>
        OnOff,
        /// <summary>
        /// True, False.
        /// </summary>
        TrueFalse
    }
}
