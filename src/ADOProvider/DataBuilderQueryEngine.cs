/*
 * Runs a parsed SELECT against in-memory DataTables and exposes the result through a forward-only,
 * reader-like cursor. A caller calls PrepareQuery to parse the command and fill RequiredTables,
 * then AddTable for each source table and its schema table, then Execute, then Next and
 * CurrentResult to walk the rows. Execute classifies the query. It copies the whole table when
 * nothing is selected, filtered or made distinct; otherwise it builds a DataView whose RowFilter
 * and Sort come from the query converter, and ProduceFinalResults projects that view into Results
 * and ResultsSchema. PrepareQuery calls Reset, so tables added before it are dropped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Seagull.Framework.Logging;
using Seagull.Data.Core;
using Seagull.Data.DataBuilder.Properties;

namespace Seagull.Data.DataBuilder.ADOProvider
{
    /// <summary>
    /// Bit values let SubFields and Filtered combine, for example SubFields | Filtered for a column
    /// list with a WHERE. DirectCopy is only ever set alone, so Execute tests it by equality.
    /// </summary>
    [Flags]
    internal enum QueryType
    {
        DirectCopy  = 1 << 0,
        Filtered    = 1 << 1,
        SubFields   = 1 << 2,
        Join        = 1 << 3,
    }

    internal class DataBuilderQueryEngine
    {
        #region Fields
        /// <summary>
        /// Source tables and their schema tables are kept in parallel lists; duplicates are refused
        /// by reference. Every query path reads only the first entry of each list.
        /// </summary>
        private List<DataTable> _sourceTables = new List<DataTable>();
        private List<DataTable> _schemaTables = new List<DataTable>();
        /// <summary>
        /// A value of -1 means the cursor sits before the first row, so the first Next lands on row
        /// 0.
        /// </summary>
        private int _currentRowIndex = -1;
        private static readonly Log _logger = new Log();
        private string _selectCommand;
        private DataView _resultsView;
        private SqlParserComponents _selectComponents;
        /// <summary>
        /// The where clause, order-by clause and top count are filled only by PrepareFilteredQuery.
        /// Reset puts _topCount back to 0, which means no TOP limit.
        /// </summary>
        private string _finalWhereClause;
        private string _orderByClause;
        private int _topCount;
        #endregion

        #region Ado.Net DataReader-Like Surface

        #region Properties

        public DataBuilderDbConnection Connection { get; private set; }

        public QueryType TypeOfQuery { get; private set; }

        public bool SchemaOnly { get; private set; }

        public DataTable Results { get; private set; }

        public DataTable ResultsSchema { get; private set; }

        /// <summary>
        /// When Results is null, the null-conditional comparison yields false, so HasResults is
        /// false both before Execute and for an empty result.
        /// </summary>
        public bool HasResults => Results?.Rows.Count > 0;


        #endregion

        #region Public Members

        /// <summary>
        /// Resets the engine, keeps the connection, the command and the schema-only flag, parses the
        /// command and fills RequiredTables. Returns false when the command is not a SELECT the
        /// parser can read; RequiredTables is then empty and Execute must not be called.
        /// </summary>
        public bool PrepareQuery(DataBuilderDbConnection connection, string commandText, bool schemaOnly)
        {
            Reset();
            // One engine serves every execution of its command, so what Reset leaves is cleared too.
            RequiredTables.Clear();
            ResultsSchema = null;
            TypeOfQuery = 0;
            _resultsView = null;
            _selectComponents = null;

            Connection = connection;
            _selectCommand = commandText;
            SchemaOnly = schemaOnly;

            // On failure, RequiredTables stays empty and _selectComponents is whatever TryParse
            // left, so Execute must not follow.
            if (!SqlParserComponents.TryParse(commandText, out _selectComponents))
            {
                _logger.Info("Not a select the query engine can run: {0}", commandText);
                return false;
            }

            RequiredTables.AddRange(_selectComponents.Tables);
            return true;
        }

        public bool Execute()
        {
            // A false here means there is no source table, or the query names more than one table.
            if (!DetermineQueryType()) { return false; }
            if (TypeOfQuery == QueryType.DirectCopy)
            {
                return ExecuteDirectCopy();
            }

            // Every path except DirectCopy, including a full-column select with no flags, reads
            // through a DataView over the first source table.
            _resultsView = new DataView(_sourceTables.First());
            if (TypeOfQuery.HasFlag(QueryType.Filtered) && !PrepareFilteredQuery()) { return false; }

            ProduceFinalResults();
            return true;
        }

        public void AddTable(DataTable source, DataTable schema)
        {
            // The schema table takes the source table's name even when the pair was already added.
            schema.TableName = source.TableName;
            if (!_sourceTables.Contains(source)) { _sourceTables.Add(source); }
            if (!_schemaTables.Contains(schema)) { _schemaTables.Add(schema); }
        }

        public void Reset()
        {
            _currentRowIndex = -1;
            _sourceTables.Clear();
            _selectCommand = null;
            _finalWhereClause = null;
            _orderByClause = null;
            _topCount = 0;
            SchemaOnly = false;
            _schemaTables.Clear();
            Connection = null;
            Results = null;
        }

        public int GetOrdinal(string columnName)
        {
            if (ResultsSchema == null) { throw new InvalidOperationException(Resources.DataReaderInvalidStateText); }
            // The ordinal is cast to int? so a missing column yields null rather than 0, and that
            // null turns into an IndexOutOfRangeException naming the column. Names are matched
            // case-insensitively.
            return ResultsSchema.AsEnumerable()
                                .Where(myRow => myRow.Field<String>(DataBuilderMetaDataConstants.ColumnNameColumn).Equals(columnName, StringComparison.OrdinalIgnoreCase))
                                .Select(myRow => (int?)myRow.Field<int>(DataBuilderMetaDataConstants.ColumnOrdinalColumn)).FirstOrDefault()
                                ?? throw new IndexOutOfRangeException(columnName);
        }

        public string GetColumnName(int ordinal)
        {
            if (ResultsSchema == null) { throw new InvalidOperationException(Resources.DataReaderInvalidStateText); }
            // Ordinals run from 0 to one less than the number of schema rows, because
            // ProduceFinalResults numbers selected fields by their position in the select list.
            if (ordinal < 0 || ordinal >= ResultsSchema.Rows.Count) { throw new IndexOutOfRangeException(); }
            return ResultsSchema.AsEnumerable()
                                .Where(myRow => myRow.Field<int>(DataBuilderMetaDataConstants.ColumnOrdinalColumn) == ordinal)
                                .Select(myRow => myRow.Field<String>(DataBuilderMetaDataConstants.ColumnNameColumn)).FirstOrDefault();
        }

        public Type GetColumnType(int ordinal)
        {
            if (ResultsSchema == null) { throw new InvalidOperationException(Resources.DataReaderInvalidStateText); }
            if (ordinal < 0 || ordinal >= ResultsSchema.Rows.Count) { throw new IndexOutOfRangeException(); }
            return ResultsSchema.AsEnumerable()
                                .Where(myRow => myRow.Field<int>(DataBuilderMetaDataConstants.ColumnOrdinalColumn) == ordinal)
                                .Select(myRow => myRow.Field<Type>(DataBuilderMetaDataConstants.ColumnTypeColumn)).FirstOrDefault();
        }

        public bool AtEnd
        {
            // With three rows, AtEnd becomes true once the index reaches 3. An empty or missing
            // result is at its end from the start.
            get { if (!HasResults) { return true; } return _currentRowIndex >= Results.Rows.Count; }
        }

        public DataRow CurrentResult
        {
            get
            {
                // In schema-only mode no rows are handed out, and before the first Next (index -1)
                // the result is null.
                if (SchemaOnly || !HasResults || _currentRowIndex < 0 || AtEnd) { return null; }
                return Results.Rows[_currentRowIndex];
            }
        }

        public bool Next()
        {
            // With three rows, successive calls move the index to 0, 1 and 2 and return true, then
            // move it to 3 and return false. Later calls return false without moving.
            if (AtEnd) { return false; }
            _currentRowIndex++;
            return !AtEnd;
        }

        public void MoveFirst()
        {
            // Unlike Rewind, this points the cursor straight at row 0 without checking that any
            // rows exist.
            _currentRowIndex = 0;
        }

        public void Rewind()
        {
            _currentRowIndex = -1;
        }

        #endregion

        #endregion

        #region Private members

        private bool DetermineQueryType()
        {
            if (_sourceTables.Count < 1)
            {
                _logger.Assert(false, "No Source Tables");
                return false;
            }

            // Join is recorded only so the caller can see why the query was refused; joins are
            // never executed.
            if (RequiredTables.Count > 1)
            {
                TypeOfQuery = QueryType.Join;
                _logger.Assert(false, "Multiple table queries not supported");
                return false;
            }

            var myTable = _sourceTables.First();
            // No fields, no filter and no DISTINCT means the whole table is copied unchanged.
            if (_selectComponents.Fields.Count == 0 && string.IsNullOrWhiteSpace(_selectComponents.Filter) && _selectComponents.AllowDuplicates)
            {
                TypeOfQuery = QueryType.DirectCopy;
            }
            else
            {
                // Selecting every column, by * or in any order, keeps the type unset (zero) unless
                // the Filtered check below adds a flag.
                if (_selectComponents.Fields.Count > 0 && _selectComponents.Fields.Count != myTable.Columns.Count) { TypeOfQuery = QueryType.SubFields; }
            }

            // Sub-queries, WHERE, TOP and ORDER BY all go through the DataView, so any one of them
            // sets Filtered.
            if (_selectComponents.Queries.Count > 0 ||
                !string.IsNullOrWhiteSpace(_selectComponents.Filter) ||
                _selectComponents.TopNRows > 0 ||
                _selectComponents.OrderBy.Count > 0)
            {
                // The flag is ORed in, so SubFields set above is kept.
                TypeOfQuery |= QueryType.Filtered;
            }

            return true;
        }

        private bool ExecuteDirectCopy()
        {
            if (_sourceTables.Count < 1 || _schemaTables.Count < 1) { return false; }
            // Copying both tables keeps later changes to Results or ResultsSchema out of the
            // source and schema tables.
            Results = _sourceTables.First().Copy();
            ResultsSchema = _schemaTables.First().Copy();
            return true;
        }

        private bool PrepareFilteredQuery()
        {
            var queryConverter = new DataBuilderDataViewQueryConverter(_schemaTables.First());
            // The converter re-parses the original command text against the first schema table. It
            // produces a where clause, a sort and a top count in the form a DataView accepts.
            if (!queryConverter.ParseCommandString(Connection, ConnectionType.ADONetDataView, _selectCommand, out var _, 
                                                    out _finalWhereClause, out _orderByClause, out _topCount, out var dbException))
            {
                // An exception from the converter is rethrown. A failure without one only makes
                // Execute return false.
                if (dbException != null) { throw dbException; }
                return false;
            }

            if (!string.IsNullOrWhiteSpace(_finalWhereClause))
            {
                // Will throw an error if the clause is bad.
                try { _resultsView.RowFilter = _finalWhereClause;}
                catch (Exception e) { throw new Exception(Resources.DataViewWhereClauseError, e); }
            }

            if (!string.IsNullOrEmpty(_orderByClause))
            {
                // Will throw an error if the clause is bad.
                try { _resultsView.Sort = _orderByClause; }
                catch (Exception e) { throw new Exception(Resources.DataViewOrderByClauseError, e); }
            }

            return true;
        }

        private void ProduceFinalResults()
        {
            var schemaTable = _schemaTables.First();
            if (_selectComponents.Fields.Count == 0)
            {
                // With no column list, every schema row is kept with its original ordinal.
                ResultsSchema = schemaTable.Copy();
            }
            else
            {
                // Clone copies only the structure. One row is then added per selected field, so
                // selecting B, A from columns A, B, C gives B ordinal 0 and A ordinal 1.
                ResultsSchema = schemaTable.Clone();
                foreach (var field in _selectComponents.Fields)
                {
                    foreach (DataRow schemaRow in schemaTable.Rows)
                    {
                        // DataBuilder metadata does not store aliases, just the original column name, so we can cheat here.
                        if (schemaRow.IsNull(DataBuilderMetaDataConstants.ColumnNameColumn) ||
                            !schemaRow[DataBuilderMetaDataConstants.ColumnNameColumn].ToString().Equals(field.ColumnName, StringComparison.OrdinalIgnoreCase))
                        { continue; }
                        var newRow = ResultsSchema.Rows.Add(schemaRow.ItemArray);
                        newRow[DataBuilderMetaDataConstants.ColumnOrdinalColumn] = _selectComponents.Fields.IndexOf(field);
                        newRow.AcceptChanges();
                        // There should only be a single row per field,
                        // but there is no sense wasting CPU running through the whole list.
                        break;
                    }
                }
            }
            // Commits the added rows so the schema reports no pending changes.
            ResultsSchema.AcceptChanges();
            if (SchemaOnly) { return; }
            // DISTINCT clears AllowDuplicates. ToTable(true, ...) then drops rows that repeat
            // across the chosen columns.
            bool distinct = !_selectComponents.AllowDuplicates;
            if (_topCount > 0)
            {
                // Clone gives an empty table with the source's columns and key. The code below
                // trims it to the selected columns before rows are copied in.
                Results = _sourceTables.First().Clone();
                var unusedColumns = new List<DataColumn>();
                var usedPrimaryKeys = new List<DataColumn>();
                // Dropped columns must be removed from the primary key first. A key that loses a
                // column no longer makes the kept rows unique, so it is kept only whole.
                foreach (DataColumn column in Results.Columns)
                {
                    if (TypeOfQuery.HasFlag(QueryType.SubFields) && !_selectComponents.Fields.Any(f => f.ColumnName.Equals(column.ColumnName, StringComparison.OrdinalIgnoreCase)))
                    {
                        unusedColumns.Add(column);
                    }
                    else if (Results.PrimaryKey != null && Results.PrimaryKey.Contains(column))
                    {
                        usedPrimaryKeys.Add(column);
                    }
                }
                // With key (Id, Code) and select Id, Name, only Id is kept in usedPrimaryKeys, so
                // 1 is not equal to 2 and the key is emptied.
                Results.PrimaryKey = usedPrimaryKeys.Count == Results.PrimaryKey.Length ? usedPrimaryKeys.ToArray() : new DataColumn[0];
                unusedColumns.ForEach(c => Results.Columns.Remove(c));
                // The kept columns take the select-list order, the order of ToTable's output and
                // of the ordinals in ResultsSchema.
                for (int i = 0; i < _selectComponents.Fields.Count; i++) { Results.Columns[_selectComponents.Fields[i].ColumnName].SetOrdinal(i); }
                // Unfortunately, the specification does not show a way to set a fast top N number, so we'll use LINQ to set it.
                foreach (var row in _resultsView.ToTable(distinct, _selectComponents.Fields.Select(f => f.ColumnName).ToArray()).AsEnumerable().Take(_topCount))
                {
                    // Take runs after DISTINCT and the view's Sort. A TOP 5 over a 12-row view
                    // copies the first five rows in sorted order.
                    Results.Rows.Add(row.ItemArray);
                }
            }
            else
            {
                // Without TOP, the projected view becomes Results directly, with the filter, sort
                // and DISTINCT already applied.
                Results = _resultsView.ToTable(distinct, _selectComponents.Fields.Select(f => f.ColumnName).ToArray());
            }
        }
        #endregion

        /// <summary>
        /// Filled by PrepareQuery from the parsed table names. DetermineQueryType refuses any count
        /// above one.
        /// </summary>
        public List<string> RequiredTables { get; } = new List<string>();
    }
}
