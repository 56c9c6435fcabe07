using System;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;

using Seagull.Data.DataBuilder.SqlServer;

namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// The data set of a database: its user and library tables, plus three property tables that
    /// describe the database, its tables and their columns.
    /// </summary>
    [Serializable]
    public class BtDataSet : DataSet
    {
        #region Constants

        /// <summary>
        /// Name of the table of database properties (name and value pairs).
        /// </summary>
        public const string BtDatabasePropertiesTableName = "_BARTENDER_DatabaseProperties";

        /// <summary>
        /// Name of the table of table properties, one row per table.
        /// </summary>
        public const string BtTablePropertiesTableName = "_BARTENDER_TableProperties";

        /// <summary>
        /// Name of the table of column properties, one row per column of a table.
        /// </summary>
        public const string BtColumnPropertiesTableName = "_BARTENDER_ColumnProperties";

        /// <summary>
        /// Database properties: the property name column (the key).
        /// </summary>
        public const string NameColumn = "Name";

        /// <summary>
        /// Database properties: the property value column.
        /// </summary>
        public const string ValueColumn = "Value";

        /// <summary>
        /// Table and column properties: the table name column.
        /// </summary>
        public const string TableNameColumn = "TableName";

        /// <summary>
        /// Table properties: the usage type, as the int of a <see cref="TableUsageTypes"/>.
        /// </summary>
        public const string TableUsageTypeColumn = "TableUsageType";

        /// <summary>
        /// Table properties: whether the table is used by a form control.
        /// </summary>
        public const string TableIsControlColumn = "IsControl";

        /// <summary>
        /// Table properties: the first grid view configuration.
        /// </summary>
        public const string GridViewConfigColumn = "GridViewConfig";

        /// <summary>
        /// Table properties: the second grid view configuration.
        /// </summary>
        public const string GridViewConfigColumnII = "GridViewConfigII";

        /// <summary>
        /// Table properties: the third grid view configuration.
        /// </summary>
        public const string GridViewConfigColumnIII = "GridViewConfigIII";

        /// <summary>
        /// Table properties: the current grid view.
        /// </summary>
        public const string CurrentViewPropertyName = "CurrentView";

        /// <summary>
        /// Column properties: the column name column.
        /// </summary>
        public const string ColumnNameColumn = "ColumnName";

        /// <summary>
        /// Column properties: the field type.
        /// </summary>
        public const string FieldTypeColumn = nameof(ColumnPropertyName.FieldType);

        /// <summary>
        /// Column properties: the format.
        /// </summary>
        public const string FormatColumn = nameof(ColumnPropertyName.Format);

        /// <summary>
        /// Column properties: whether the column is indexed.
        /// </summary>
        public const string IndexedColumn = nameof(ColumnPropertyName.Indexed);

        /// <summary>
        /// Column properties: the validation.
        /// </summary>
        public const string ValidationColumn = nameof(ColumnPropertyName.Validation);

        /// <summary>
        /// Column properties: the validation error message.
        /// </summary>
        public const string ValidationErrorMessageColumn = nameof(ColumnPropertyName.ValidationErrorMessage);

        /// <summary>
        /// Column properties: the description.
        /// </summary>
        public const string DescriptionColumn = nameof(ColumnPropertyName.Description);

        /// <summary>
        /// Column properties: the list of values.
        /// </summary>
        public const string ValuesColumn = nameof(ColumnPropertyName.Values);

        /// <summary>
        /// Database property holding the file the database was stored to.
        /// </summary>
        public const string FileNamePropertyName = "FileName";

        /// <summary>
        /// Database property holding the schema version the database was stored with.
        /// </summary>
        public const string SchemaVersionPropertyName = "SchemaVersion";

        /// <summary>
        /// Extended property of a <see cref="DataColumn"/> that marks it as indexed.
        /// </summary>
        public const string IndexPropertyName = "IsIndexed";

        /// <summary>
        /// The schema version written by this library.
        /// </summary>
        public const string CurrentSchemaVersion = "1.0";

        #endregion

        #region Construction

        /// <summary>
        /// Initializes a new instance of the <see cref="BtDataSet"/> class with empty property tables.
        /// </summary>
        public BtDataSet() : base("BtDataSet")
        {
            var databaseProperties = new DataTable(BtDatabasePropertiesTableName);
            databaseProperties.Columns.Add(NameColumn, typeof(string));
            databaseProperties.Columns.Add(ValueColumn, typeof(string));
            databaseProperties.PrimaryKey = new[] { databaseProperties.Columns[NameColumn] };
            Tables.Add(databaseProperties);

            Tables.Add(new TablePropertiesDataTable());

            var columnProperties = new DataTable(BtColumnPropertiesTableName);
            // In the order of BtColumnProperties.ToArray, whose arrays are added as rows.
            foreach (string name in new[] { TableNameColumn, ColumnNameColumn, FieldTypeColumn, FormatColumn, IndexedColumn,
                ValidationColumn, ValidationErrorMessageColumn, DescriptionColumn, ValuesColumn })
            {
                columnProperties.Columns.Add(name, typeof(string));
            }
            columnProperties.PrimaryKey = new[] { columnProperties.Columns[TableNameColumn], columnProperties.Columns[ColumnNameColumn] };
            Tables.Add(columnProperties);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BtDataSet"/> class from serialized data.
        /// </summary>
        /// <param name="info">The serialized data.</param>
        /// <param name="context">The source of the serialized data.</param>
        protected BtDataSet(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The database properties table.
        /// </summary>
        public DataTable _BARTENDER_DatabaseProperties => Tables[BtDatabasePropertiesTableName];

        /// <summary>
        /// The table properties table.
        /// </summary>
        public TablePropertiesDataTable _BARTENDER_TableProperties => (TablePropertiesDataTable)Tables[BtTablePropertiesTableName];

        /// <summary>
        /// The column properties table.
        /// </summary>
        public DataTable _BARTENDER_ColumnProperties => Tables[BtColumnPropertiesTableName];

        /// <summary>
        /// Indicates whether the last table properties merged in had the usage type column.
        /// </summary>
        public bool HadTableTypesColumn { get; set; } = true;

        /// <summary>
        /// Indicates whether a table other than the property tables has rows.
        /// </summary>
        public bool HasData => Tables.Cast<DataTable>().Any(t => !IsSchemaTable(t.TableName) && t.Rows.Count > 0);

        #endregion

        #region Methods

        /// <summary>
        /// Indicates whether the table is one of the three property tables.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <returns>True for a property table, false otherwise.</returns>
        public static bool IsSchemaTable(string tableName)
        {
            return string.Equals(tableName, BtDatabasePropertiesTableName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(tableName, BtTablePropertiesTableName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(tableName, BtColumnPropertiesTableName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gets the properties row of a table.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <returns>The row, or null if the table has none.</returns>
        public DataRow GetTableProperties(string tableName)
        {
            return _BARTENDER_TableProperties.Rows.Find(tableName);
        }

        /// <summary>
        /// Gets the column properties rows of a table.
        /// </summary>
        /// <param name="tableName">The table name.</param>
        /// <returns>The rows, one per column with properties.</returns>
        public DataRow[] GetTableColumnProperties(string tableName)
        {
            return _BARTENDER_ColumnProperties.Rows.Cast<DataRow>()
                .Where(r => r.RowState != DataRowState.Deleted && (r[TableNameColumn] as string) == tableName)
                .ToArray();
        }

        /// <summary>
        /// Makes string columns wider than the store allows unlimited.
        /// </summary>
        public void FixStringColumnWidths()
        {
            foreach (DataTable table in Tables)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (column.DataType == typeof(string) && column.MaxLength > SqlDatabase.MaxStringColumnWidth)
                        column.MaxLength = -1;
                }
            }
        }

        #endregion

        #region Typed table properties table

        /// <summary>
        /// The table properties table: one row per table, keyed by the table name.
        /// </summary>
        [Serializable]
        public class TablePropertiesDataTable : TypedTableBase<TablePropertiesRow>
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="TablePropertiesDataTable"/> class.
            /// </summary>
            public TablePropertiesDataTable() : base()
            {
                TableName = BtTablePropertiesTableName;
                Columns.Add(TableNameColumn, typeof(string));
                Columns.Add(TableUsageTypeColumn, typeof(int));
                Columns.Add(TableIsControlColumn, typeof(bool));
                Columns.Add(GridViewConfigColumn, typeof(byte[]));
                Columns.Add(GridViewConfigColumnII, typeof(byte[]));
                Columns.Add(GridViewConfigColumnIII, typeof(byte[]));
                Columns.Add(CurrentViewPropertyName, typeof(int));
                PrimaryKey = new[] { Columns[TableNameColumn] };
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="TablePropertiesDataTable"/> class from serialized data.
            /// </summary>
            /// <param name="info">The serialized data.</param>
            /// <param name="context">The source of the serialized data.</param>
            protected TablePropertiesDataTable(SerializationInfo info, StreamingContext context) : base(info, context)
            {
            }

            /// <inheritdoc/>
            protected override DataTable CreateInstance()
            {
                return new TablePropertiesDataTable();
            }

            /// <inheritdoc/>
            protected override Type GetRowType()
            {
                return typeof(TablePropertiesRow);
            }

            /// <inheritdoc/>
            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new TablePropertiesRow(builder);
            }
        }

        /// <summary>
        /// A row of the table properties table.
        /// </summary>
        public class TablePropertiesRow : DataRow
        {
            internal TablePropertiesRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// The table name.
            /// </summary>
            public string TableName => (string)this[TableNameColumn];

            /// <summary>
            /// The usage type, as the int of a <see cref="TableUsageTypes"/>.
            /// </summary>
            public int TableUsageType => (int)this[TableUsageTypeColumn];
        }

        #endregion
    }
}
