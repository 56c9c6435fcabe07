/*
 * Builds the metadata tables that schema queries get back: a list of the available collections
 * with their restriction counts, a table list, column and primary-key lists, and a one-row
 * data-source description. The table and column lists are read from a BtDataSet or from the
 * DataSource of a BtDataSetAdapter. The three property tables named in BtDataSet are skipped, so
 * only data tables are described. Column and primary-key results share one row layout, built by
 * BuildColumnsSchemaTable and filled by SetColumnSchemaFields, so a row from either carries the
 * same ten fields in the same order. Each public builder calls AcceptChanges before it returns,
 * and a null dataset or adapter gives null rather than an empty table.
 */
using System;
using System.Data;
using System.Linq;
using Seagull.Data.Core;
using Seagull.Framework.Extensions;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    /// <summary>
    /// Holds no state: every member is static, and each call builds a fresh DataTable that the
    /// caller then owns.
    /// </summary>
    public static class DataBuilderDbMetaData
    {
        /// <summary>
        /// Gets list of types of meta-data can be queried from the data source.
        /// </summary>
        /// <returns></returns>
        public static DataTable GetSchemaCollections()
        {
            // The restriction count column is typed int, so SetField below stores plain integers
            // in it.
            var table = new DataTable(DataBuilderMetaDataConstants.MetaDataCollection)
            {
                Columns =
                    {
                        new DataColumn(DataBuilderMetaDataConstants.CollectionNameColumn, typeof(string)),
                        new DataColumn(DataBuilderMetaDataConstants.RestrictionsNameColumn, typeof(int))
                    }
            };

            // Each row contains name of schema collection and number of restrictions.
            var row = table.NewRow();
            // Tables takes no restrictions, while Columns and PrimaryKeys each take one; that
            // single restriction lines up with the tableName filter that GetColumnsSchema and
            // GetPrimaryKeysSchema accept.
            row.SetField(DataBuilderMetaDataConstants.CollectionNameColumn, DataBuilderMetaDataConstants.TablesCollection);
            row.SetField(DataBuilderMetaDataConstants.RestrictionsNameColumn, 0);
            table.Rows.Add(row);

            row = table.NewRow();
            row.SetField(DataBuilderMetaDataConstants.CollectionNameColumn, DataBuilderMetaDataConstants.ColumnsCollection);
            row.SetField(DataBuilderMetaDataConstants.RestrictionsNameColumn, 1);
            table.Rows.Add(row);

            row = table.NewRow();
            row.SetField(DataBuilderMetaDataConstants.CollectionNameColumn, DataBuilderMetaDataConstants.PrimaryKeysCollection);
            row.SetField(DataBuilderMetaDataConstants.RestrictionsNameColumn, 1);
            table.Rows.Add(row);

            row = table.NewRow();
            row.SetField(DataBuilderMetaDataConstants.CollectionNameColumn, DataBuilderMetaDataConstants.DataSourceInformation);
            row.SetField(DataBuilderMetaDataConstants.RestrictionsNameColumn, 0);
            table.Rows.Add(row);

            // Marks the four added rows as Unchanged, so the caller gets no pending changes.
            table.AcceptChanges();
            return table;
        }

        /// <summary>
        /// Generate a data table with the schemaof all tables in the specified data set
        /// </summary>
        /// <param name="aDataSet"></param>
        /// <param name="tableType"></param>
        /// <returns></returns>
        public static DataTable GetTablesSchema(BtDataSet aDataSet, TableUsageTypes tableType = TableUsageTypes.All)
        {
            // A null dataset gives null, not an empty table, so callers must check for null before
            // reading rows.
            if (aDataSet == null)
            {
                return null;
            }

            var resultsTable = new DataTable(@"Tables");
            resultsTable.Columns.Add(new DataColumn(DataBuilderMetaDataConstants.TableNameColumn, typeof(string)));
            resultsTable.Columns.Add(new DataColumn(DataBuilderMetaDataConstants.TableTypeColumn, typeof(string)));

            // The query is deferred and runs once in the foreach below. A row whose usage type
            // column is null is reported as User; any other value is cast to TableUsageTypes and
            // stored by its enum name.
            var tableInfos = from info in aDataSet._BARTENDER_TableProperties.AsEnumerable()
                             select new
                             {
                                 Name = info.TableName,
                                 TableType = info.IsNull(BtDataSet.TableUsageTypeColumn) ? TableUsageTypes.User.ToString() : ((TableUsageTypes)info.TableUsageType).ToString()
                             };

            // All means no filter. Otherwise the match is on enum name strings, ignoring case. For
            // example, with tableType User, a row with a null usage type also matches, because it
            // was given "User" above.
            if (tableType != TableUsageTypes.All)
            {
                tableInfos = tableInfos.Where(ti => ti.TableType.Equals(tableType.ToString(), StringComparison.OrdinalIgnoreCase));
            }

            foreach (var info in tableInfos)
            {
                // Rows keep the order of the table properties table.
                resultsTable.Rows.Add(info.Name, info.TableType);
            }

            resultsTable.AcceptChanges();
            return resultsTable;
        }


        /// <summary>
        /// Generate a data table with the schema of all columns in the specified data set
        /// </summary>
        /// <param name="adapter"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public static DataTable GetColumnsSchema(BtDataSetAdapter adapter, string tableName)
        {
            // A missing adapter or data source gives null rather than an empty table.
            if (adapter == null || adapter.DataSource == null)
            {
                return null;
            }

            // The result table is named after the filter argument, and its rows use the shared
            // ten-column layout.
            var resultsTable = BuildColumnsSchemaTable(tableName);
            foreach (DataTable table in adapter.DataSource.Tables)
            {
                // The column, database and table property tables are skipped so that only data
                // tables are listed.
                if (table.TableName.In(BtDataSet.BtColumnPropertiesTableName, BtDataSet.BtDatabasePropertiesTableName,
                    BtDataSet.BtTablePropertiesTableName))
                {
                    continue;
                }

                // A null or whitespace tableName means every table. Otherwise only a
                // case-insensitive exact name match is kept; for example, "orders" matches a table
                // named "Orders".
                if (!string.IsNullOrWhiteSpace(tableName) && !tableName.Equals(table.TableName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The usage type is looked up once per table and written into every column row of
                // that table.
                TableUsageTypes tableUsageType = adapter.GetTableUsageType(table.TableName);
                foreach (DataColumn dataColumn in table.Columns)
                {
                    bool isKeyColumn = false;
                    // A table with no primary key reports every column as non-key.
                    if (table.PrimaryKey != null && table.PrimaryKey.Length > 0)
                    {
                        isKeyColumn = table.PrimaryKey.Contains(dataColumn);
                    }

                    // Adds one row per column, in the table's column order.
                    SetColumnSchemaFields(resultsTable, table.TableName, tableUsageType, dataColumn, isKeyColumn);
                }
            }

            resultsTable.AcceptChanges();
            return resultsTable;
        }

        /// <summary>
        /// Generate a data table with the schema of all primary key columns in the specified data set
        /// </summary>
        /// <param name="adapter"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        /// <remarks>This currently returns a table with the identical schema as the columns metadata table,
        /// however it exists explicitly to provide primary key metadata.</remarks>
        public static DataTable GetPrimaryKeysSchema(BtDataSetAdapter adapter, string tableName)
        {
            // Same null handling and filtering as GetColumnsSchema. The difference is that only
            // key columns are written here.
            if (adapter == null || adapter.DataSource == null)
            {
                return null;
            }

            var resultsTable = BuildColumnsSchemaTable(tableName);
            foreach (DataTable table in adapter.DataSource.Tables)
            {
                if (table.TableName.In(BtDataSet.BtColumnPropertiesTableName, BtDataSet.BtDatabasePropertiesTableName,
                    BtDataSet.BtTablePropertiesTableName))
                {
                    continue;
                }

                if (!string.IsNullOrWhiteSpace(tableName) && !tableName.Equals(table.TableName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Tables without a primary key add nothing. The result can then be an empty table,
                // but it is not null.
                if (table.PrimaryKey == null || table.PrimaryKey.Length == 0)
                {
                    continue;
                }

                TableUsageTypes tableUsageType = adapter.GetTableUsageType(table.TableName);
                foreach (DataColumn dataColumn in table.Columns)
                {
                    // Non-key columns are skipped, so rows keep column order rather than the order
                    // of the primary key array.
                    if (!table.PrimaryKey.Contains(dataColumn))
                    {
                        continue;
                    }

                    // isKey is always true here, because non-key columns were skipped above.
                    SetColumnSchemaFields(resultsTable, table.TableName, tableUsageType, dataColumn, true);
                }
            }

            resultsTable.AcceptChanges();
            return resultsTable;
        }

        /// <summary>
        /// Gets the data source information section.
        /// </summary>
        /// <returns></returns>
        public static DataTable GetDataSourceInformation()
        {
            // Returns a fixed single row. It holds the product name and the order-by flag, which
            // is set to false.
            var dataSourceTable = new DataTable(DataBuilderMetaDataConstants.DataSourceInformation)
            {
                Columns =
                {
                    new DataColumn(DataBuilderMetaDataConstants.ProductNameColumn, typeof(string)),
                    new DataColumn(DataBuilderMetaDataConstants.OrderByColumn, typeof(bool))
                }
            };

            var info = dataSourceTable.NewRow();

            info.SetField(DataBuilderMetaDataConstants.ProductNameColumn, "Data Builder");
            info.SetField(DataBuilderMetaDataConstants.OrderByColumn, false);
            dataSourceTable.Rows.Add(info);

            dataSourceTable.AcceptChanges();

            return dataSourceTable;
        }

        #region Helper functions

        /// <summary>
        /// Rows are added to this table by position in SetColumnSchemaFields, so the column order
        /// here must match the argument order of that Rows.Add call.
        /// </summary>
        private static DataTable BuildColumnsSchemaTable(string tableName)
        {
            return new DataTable(tableName)
            {
                Columns = {
                    new DataColumn(DataBuilderMetaDataConstants.ColumnNameColumn, typeof(string)),
                    new DataColumn(DataBuilderMetaDataConstants.ColumnTypeColumn, typeof(Type)),
                    new DataColumn(DataBuilderMetaDataConstants.ColumnTypeNameColumn, typeof(string)),
                    new DataColumn(DataBuilderMetaDataConstants.ProviderTypeColumn, typeof(string)),
                    new DataColumn(DataBuilderMetaDataConstants.ColumnOrdinalColumn, typeof(int)),
                    new DataColumn(DataBuilderMetaDataConstants.ColumnKeyColumn, typeof(bool)),
                    new DataColumn(DataBuilderMetaDataConstants.ColumnNullableColumn, typeof(bool)),
                    new DataColumn(DataBuilderMetaDataConstants.ColumnSizeColumn, typeof(int)),
                    new DataColumn(DataBuilderMetaDataConstants.TableNameColumn, typeof(string)),
                    new DataColumn(DataBuilderMetaDataConstants.TableTypeColumn, typeof(string))
                }
            };
        }

        /// <summary>
        /// Sets the meta-data for a DataTable column.
        /// </summary>
        /// <param name="schemaTable">The meta-data table to write to.</param>
        /// <param name="tableName">The name of the column's parent table.</param>
        /// <param name="usageType">The usage type of the columns parent table.</param>
        /// <param name="column">The column to write meta-data for.</param>
        /// <param name="isKey">Whether or not the column is part of the table's primary key</param>
        private static void SetColumnSchemaFields(DataTable schemaTable, string tableName, TableUsageTypes usageType, DataColumn column, bool isKey)
        {
            // Maps the column's .NET type to an integer code, checked one type at a time. Int16 is
            // tested before float but gets 11, while float gets 9, so the codes do not follow the
            // order of the checks. Any type that is not listed, such as Guid, keeps 0. For
            // example, a DateTime column gets 4 and is written as "4".
            int databaseColumnType = 0;
            if (column.DataType == typeof(bool)) { databaseColumnType = 1; }
            else if (column.DataType == typeof(byte)) { databaseColumnType = 2; }
            else if (column.DataType == typeof(byte[])) { databaseColumnType = 3; }
            else if (column.DataType == typeof(System.DateTime)) { databaseColumnType = 4; }
            else if (column.DataType == typeof(decimal)) { databaseColumnType = 5; }
            else if (column.DataType == typeof(double)) { databaseColumnType = 6; }
            else if (column.DataType == typeof(int)) { databaseColumnType = 7; }
            else if (column.DataType == typeof(long)) { databaseColumnType = 8; }
            else if (column.DataType == typeof(Int16)) { databaseColumnType = 11; }  // 11 know to be Int16
            else if (column.DataType == typeof(float)) { databaseColumnType = 9; }
            else if (column.DataType == typeof(string)) { databaseColumnType = 10; }

            // Values are added by position in the order set by BuildColumnsSchemaTable. The
            // provider type code is stored as a string. MaxLength is taken straight from the
            // DataColumn, where it stays -1 unless a limit was set.
            schemaTable.Rows.Add(column.ColumnName,
                        column.DataType,
                        column.DataType.Name,
                        databaseColumnType.ToString(),
                        column.Ordinal,
                        isKey,
                        column.AllowDBNull,
                        column.MaxLength,
                        tableName,
                        usageType);
        }

        #endregion
    }
}
