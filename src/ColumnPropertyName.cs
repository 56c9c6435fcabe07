namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// A grab bag of database column properties.
    /// </summary>
    public enum ColumnPropertyName
    {
        /// <summary>
        /// Defines if a column is indexed.
        /// </summary>
        Indexed,
        /// <summary>
        /// Defines the type of field.
        /// </summary>
        FieldType,
        /// <summary>
        /// Defines the format of the field value.
        /// </summary>
        Format,
        /// <summary>
        /// Defines the regular expression used to scan for acceptable values of the field.
        /// </summary>
        Validation,
        /// <summary>
        /// Defines the text of the error message to display if an invalid value is entered.
        /// </summary>
        ValidationErrorMessage,
        /// <summary>
        /// Defines the field description.
        /// </summary>
        Description,
        /// <summary>
        /// Defines the semi-colon delimited list of valid values if the field type is a Choice.
        /// </summary>
        Values
    }
}
