namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Enumerates the various formats that can be applied to a field.
    /// </summary>
    public enum FormatOptionEnum
    {
        /// <summary>
        /// (Any) Shows the value as entered.
        /// </summary>
        General,
        /// <summary>
        /// (Date) Shows dates using the windows long date format.
        /// </summary>
        LongDate,
        /// <summary>
        /// (Date) Shows dates using the windows short date format.
        /// </summary>
        ShortDate,
        /// <summary>
        /// (Time) Shows time using the windows long time format.
        /// </summary>
        LongTime,
        /// <summary>
        /// (Time) Shows time using the windows short time format.
        /// </summary>
        ShortTime,
        /// <summary>
        /// (Number) Shows a number using the windows currency format.
        /// </summary>
        Currency,
        /// <summary>
        /// (Number) Shows a number as a decimal.
        /// </summary>
        Decimal,
        /// <summary>
        /// (Number) Shows a number as an integer.
        /// </summary>
        Integer,
        /// <summary>
        /// (Number) Displays a number as a percent.
        /// </summary>
        Percent,
        /// <summary>
        /// (Number) Displays a number in scientific (exponential) notation.
        /// </summary>
        Scientific,
        /// <summary>
        /// (Boolean) Shows a value in checkbox format.
        /// </summary>
        Checkbox,
        /// <summary>
        /// (Boolean) Shows a value as Yes or No.
        /// </summary>
        YesNo,
        /// <summary>
        /// (Boolean) Shows a value as On or Off.
        /// </summary>
        OnOff,
        /// <summary>
        /// (Boolean) Shows a value as True or False.
        /// </summary>
        TrueFalse
    }
}
