namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Enumerates the types fields that can be selected.
    /// </summary>
    public enum FieldTypeEnum
    {
        /// <summary>
        /// Maps to a string of characters
        /// </summary>
	    Text,
        /// <summary>
        /// Maps to a number
        /// </summary>
        Number,
        /// <summary>
        /// Maps to a date
        /// </summary>
        Date,
        /// <summary>
        /// Maps to a time of day or clock time
        /// </summary>
        Time,
        /// <summary>
        /// Maps to a boolean condition (i.e., an enumeration of true or false)
        /// </summary>
        Boolean,
        /// <summary>
        /// Maps to an image which is typically shown with the field value in a table
        /// </summary>
        Image,
        /// <summary>
        /// Maps to a character string from a fixed list of choices
        /// </summary>
        Choice,
        /// <summary>
        /// Internal type not available to customers
        /// </summary>
        AutoNumber
    }
}
