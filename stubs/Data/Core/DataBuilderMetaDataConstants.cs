// Stand-in for the outside data client library: a small working replacement written from its
// callers in this library. The names are the usual ADO.NET metadata and schema table names.
namespace Seagull.Data.Core
{
    /// <summary>
    /// Names of the metadata collections a Data Builder connection answers, and of the columns of
    /// the tables it returns. The column schema names are those of a data reader's schema table.
    /// </summary>
    public static class DataBuilderMetaDataConstants
    {
        /// <summary>
        /// The collection that lists the other collections.
        /// </summary>
        public const string MetaDataCollection = "MetaDataCollections";

        /// <summary>
        /// The collection that describes the data source.
        /// </summary>
        public const string DataSourceInformation = "DataSourceInformation";

        /// <summary>
        /// The collection of tables.
        /// </summary>
        public const string TablesCollection = "Tables";

        /// <summary>
        /// The collection of columns.
        /// </summary>
        public const string ColumnsCollection = "Columns";

        /// <summary>
        /// The collection of primary key columns.
        /// </summary>
        public const string PrimaryKeysCollection = "PrimaryKeys";

        /// <summary>
        /// Column of the collections list: the name of a collection.
        /// </summary>
        public const string CollectionNameColumn = "CollectionName";

        /// <summary>
        /// Column of the collections list: how many restriction values the collection takes.
        /// </summary>
        public const string RestrictionsNameColumn = "NumberOfRestrictions";

        /// <summary>
        /// Column of the data source information: the product name.
        /// </summary>
        public const string ProductNameColumn = "DataSourceProductName";

        /// <summary>
        /// Column of the data source information: whether ORDER BY columns must be in the select list.
        /// </summary>
        public const string OrderByColumn = "OrderByColumnsInSelect";

        /// <summary>
        /// Column of the tables and columns collections: the table name.
        /// </summary>
        public const string TableNameColumn = "TABLE_NAME";

        /// <summary>
        /// Column of the tables and columns collections: the table type.
        /// </summary>
        public const string TableTypeColumn = "TABLE_TYPE";

        /// <summary>
        /// Column schema: the column name.
        /// </summary>
        public const string ColumnNameColumn = "ColumnName";

        /// <summary>
        /// Column schema: the column's .NET type, as a <see cref="System.Type"/>.
        /// </summary>
        public const string ColumnTypeColumn = "DataType";

        /// <summary>
        /// Column schema: the name of the column's type.
        /// </summary>
        public const string ColumnTypeNameColumn = "DataTypeName";

        /// <summary>
        /// Column schema: the provider's code for the column's type.
        /// </summary>
        public const string ProviderTypeColumn = "ProviderType";

        /// <summary>
        /// Column schema: the zero-based position of the column.
        /// </summary>
        public const string ColumnOrdinalColumn = "ColumnOrdinal";

        /// <summary>
        /// Column schema: whether the column is part of the primary key.
        /// </summary>
        public const string ColumnKeyColumn = "IsKey";

        /// <summary>
        /// Column schema: whether the column accepts null values.
        /// </summary>
        public const string ColumnNullableColumn = "AllowDBNull";

        /// <summary>
        /// Column schema: the maximum length of the column's values.
        /// </summary>
        public const string ColumnSizeColumn = "ColumnSize";
    }
}
