namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Used to classify tables
    /// </summary>
    public enum TableUsageTypes
    {
        /// <summary>
        /// User created tables.
        /// </summary>
        User,
        /// <summary>
        /// System tables of simple text strings
        /// </summary>
        TextStrings,
        /// <summary>
        /// System tables of pictures
        /// </summary>
        Picture,
        /// <summary>
        /// System tables of translated text string.
        /// </summary>
        TextTranslations,
        /// <summary>
        /// System tables of picture references to translated text.
        /// </summary>
        PictureTranslations,
        /// <summary>
        /// All tables regardless of type.
        /// </summary>
        All,
        /// <summary>
        /// No table type.
        /// </summary>
        None
    }
}
