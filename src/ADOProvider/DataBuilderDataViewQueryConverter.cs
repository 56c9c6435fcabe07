/*
 * Resolves the .NET type of a named column for the DataViewQueryConverter base by searching the
 * schema table given to the constructor, and falls back to string whenever no type can be found.
 */
using Seagull.Data.ClientBase;
using Seagull.Data.Core;
using Seagull.Framework.Logging;
using System;
using System.Data;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    internal class DataBuilderDataViewQueryConverter : DataViewQueryConverter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DataBuilderDataViewQueryConverter"/> class.
        /// </summary>
        /// <param name="schema">The schema table.</param>
        public DataBuilderDataViewQueryConverter(DataTable schema) : base(schema) { }

        protected override System.Type GetTypeFromColumnName(string columnNameToFind)
        {
            if (_schemaTable == null)
            {
                _logger.Assert("GetTypeFromColumnName: _SchemaTable is null");
                return typeof(string);
            }

            // Scans from the last row back, so if two schema rows share a name the later one wins;
            // for example, rows 0 and 3 both named Price yield row 3's type.
            for (int i = _schemaTable.Rows.Count - 1; i >= 0; i--)
            {
                string? columnName = _schemaTable.Rows[i][DataBuilderMetaDataConstants.ColumnNameColumn] as string;
                if ((!string.IsNullOrEmpty(columnName)) && (columnName == columnNameToFind))
                {
                    return _schemaTable.Rows[i][DataBuilderMetaDataConstants.ColumnTypeColumn] as Type;
                }
            }

            return typeof(string);
        }

        private static Log _logger = new Log();
    }
}
