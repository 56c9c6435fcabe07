// Stand-in for the outside data client library: a small working replacement written from its
// callers in this library. It turns a simple SELECT into what a DataView over one table takes.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;
using Seagull.Data.Core;
using Seagull.Framework.Logging;

namespace Seagull.Data.ClientBase
{
    /// <summary>
    /// Converts a single-table SELECT (see <see cref="SqlParserComponents"/>) into a DataView
    /// RowFilter, a Sort, a TOP row count and a distinct flag. Literals in the condition are
    /// written as the type of the column they are compared with, which is found through
    /// <see cref="GetTypeFromColumnName"/>.
    /// </summary>
    public class DataViewQueryConverter
    {
        /// <summary>
        /// The column schema of the table queried: one row per column, with at least the
        /// <see cref="DataBuilderMetaDataConstants.ColumnNameColumn"/> and
        /// <see cref="DataBuilderMetaDataConstants.ColumnTypeColumn"/> columns. Its TableName,
        /// when set, is the name of the table.
        /// </summary>
        protected DataTable _schemaTable;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataViewQueryConverter"/> class.
        /// </summary>
        /// <param name="schemaTable">The column schema of the table queried.</param>
        public DataViewQueryConverter(DataTable schemaTable)
        {
            _schemaTable = schemaTable;
        }

        /// <summary>
        /// Converts a command for a connection of the given type.
        /// </summary>
        /// <param name="connection">The open connection the command is for.</param>
        /// <param name="connectionType">The kind of connection to convert for.</param>
        /// <param name="commandText">The SELECT command.</param>
        /// <param name="distinct">True when duplicate rows are to be removed (SELECT DISTINCT).</param>
        /// <param name="whereClause">The DataView RowFilter; empty when there is no WHERE.</param>
        /// <param name="orderByClause">The DataView Sort, such as "[A] ASC, [B] DESC"; empty when
        /// there is no ORDER BY.</param>
        /// <param name="topCount">The TOP row count; 0 when there is no TOP.</param>
        /// <param name="dbException">When false is returned because of the database (the connection
        /// is not open, or the table is not the one whose schema this converter holds), the error;
        /// otherwise null.</param>
        /// <returns>False when the command cannot be converted: it is not a SELECT of one table, it
        /// has a sub-select, or its condition uses what a DataView does not have (BETWEEN, EXISTS,
        /// CASE, parameters, functions other than LEN, ISNULL, IIF, TRIM and SUBSTRING).</returns>
        public bool ParseCommandString(DbConnection connection, ConnectionType connectionType, string commandText,
            out bool distinct, out string whereClause, out string orderByClause, out int topCount, out Exception dbException)
        {
            distinct = false;
            whereClause = string.Empty;
            orderByClause = string.Empty;
            topCount = 0;
            dbException = null;

            if (connectionType != ConnectionType.ADONetDataView)
            {
                return Refuse(commandText, "only DataView conversion is supported");
            }

            if ((connection == null) || !connection.State.HasFlag(ConnectionState.Open))
            {
                dbException = new InvalidOperationException("The connection is not open.");
                return false;
            }

            if (!SqlParserComponents.TryParse(commandText, out SqlParserComponents components))
            {
                return false;
            }

            if ((components.Tables.Count != 1) || (components.Queries.Count > 0))
            {
                return Refuse(commandText, "a DataView reads one table and has no sub-selects");
            }

            string tableName = components.Tables[0];
            if (!string.IsNullOrEmpty(_schemaTable?.TableName) && !tableName.Equals(_schemaTable.TableName, StringComparison.OrdinalIgnoreCase))
            {
                dbException = new DataException(string.Format("Invalid object name '{0}'.", tableName));
                return false;
            }

            string rowFilter = string.Empty;
            if (!string.IsNullOrWhiteSpace(components.Filter) && !ConvertCondition(components.Filter, out rowFilter))
            {
                return Refuse(commandText, "the WHERE condition has no DataView equivalent");
            }

            distinct = !components.AllowDuplicates;
            whereClause = rowFilter;
            orderByClause = string.Join(", ", components.OrderBy);
            topCount = components.TopNRows;
            return true;
        }

        /// <summary>
        /// Gets the type of a column from the schema table, matching its name regardless of case.
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <returns>The column's type, or string when the column or its type is unknown.</returns>
        protected virtual Type GetTypeFromColumnName(string columnName)
        {
            DataRow row = FindSchemaRow(columnName);
            if ((row == null) || !_schemaTable.Columns.Contains(DataBuilderMetaDataConstants.ColumnTypeColumn))
            {
                return typeof(string);
            }

            return (row[DataBuilderMetaDataConstants.ColumnTypeColumn] as Type) ?? typeof(string);
        }

        #region Condition conversion

        /// <summary>
        /// Rewrites a SQL condition in DataView expression syntax.
        /// </summary>
        private bool ConvertCondition(string condition, out string rowFilter)
        {
            rowFilter = null;
            List<string> tokens = SqlParserComponents.Tokenize(condition);
            if (tokens == null)
            {
                return false;
            }

            var parts = new List<Part>();
            for (int i = 0; i < tokens.Count; i++)
            {
                string token = tokens[i];
                string following = (i + 1 < tokens.Count) ? tokens[i + 1] : null;
                string word = SqlParserComponents.IsWord(token) ? token.ToUpperInvariant() : null;
                if (DataViewKeywords.Contains(word))
                {
                    parts.Add(new Part(PartKind.Keyword, word));
                }
                else if ((word == "TRUE") || (word == "FALSE"))
                {
                    parts.Add(new Part(PartKind.Boolean, word.ToLowerInvariant()));
                }
                else if ((word != null) && (following == "("))
                {
                    // A function: only those a DataView has, which take their arguments as SQL does.
                    if (!DataViewFunctions.Contains(word))
                    {
                        return false;
                    }

                    parts.Add(new Part(PartKind.Function, word));
                }
                else if (SqlParserComponents.IsName(token))
                {
                    // A qualified name keeps its last part, the column.
                    while ((i + 2 < tokens.Count) && (tokens[i + 1] == ".") && SqlParserComponents.IsName(tokens[i + 2]))
                    {
                        i += 2;
                    }

                    string column = SqlParserComponents.UnquoteName(tokens[i]);
                    if ((column.Length == 0) || ((i + 1 < tokens.Count) && ((tokens[i + 1] == ".") || (tokens[i + 1] == "("))))
                    {
                        return false;
                    }

                    parts.Add(new Part(PartKind.Column, column));
                }
                else if (word != null)
                {
                    // BETWEEN, EXISTS, CASE, ESCAPE, parameters and the like.
                    return false;
                }
                else if (SqlParserComponents.IsStringLiteral(token))
                {
                    parts.Add(new Part(PartKind.String, SqlParserComponents.StringLiteralValue(token)));
                }
                else if (SqlParserComponents.IsNumber(token))
                {
                    parts.Add(new Part(PartKind.Number, token));
                }
                else if (token.StartsWith("#"))
                {
                    // Already a DataView date.
                    parts.Add(new Part(PartKind.Date, token));
                }
                else if (token == "!=")
                {
                    parts.Add(new Part(PartKind.Symbol, "<>"));
                }
                else if (DataViewSymbols.Contains(token))
                {
                    parts.Add(new Part(PartKind.Symbol, token));
                }
                else
                {
                    return false;
                }
            }

            var filter = new StringBuilder();
            for (int i = 0; i < parts.Count; i++)
            {
                string text = WriteDataViewText(parts, i);
                bool noSpace = (i == 0) || IsSymbol(parts[i], ")") || IsSymbol(parts[i], ",") ||
                               IsSymbol(parts[i - 1], "(") || (parts[i - 1].Kind == PartKind.Function) ||
                               (IsSymbol(parts[i - 1], "-") && IsUnaryMinus(parts, i - 1));
                filter.Append(noSpace ? string.Empty : " ").Append(text);
            }

            rowFilter = filter.ToString();
            return true;
        }

        /// <summary>
        /// Gets the DataView text of a part; a literal is written as the type of its column.
        /// </summary>
        private string WriteDataViewText(List<Part> parts, int index)
        {
            Part part = parts[index];
            switch (part.Kind)
            {
                case PartKind.Column:
                    // Inside brackets a DataView takes \ as its escape character.
                    return "[" + part.Text.Replace("\\", "\\\\").Replace("]", "\\]") + "]";

                case PartKind.String:
                case PartKind.Number:
                case PartKind.Boolean:
                    string column = FindComparedColumn(parts, index);
                    Type columnType = (column == null) ? null : GetTypeFromColumnName(ResolveColumnName(column));
                    return WriteLiteral(part, (columnType == null) ? null : (Nullable.GetUnderlyingType(columnType) ?? columnType));

                default:
                    return part.Text;
            }
        }

        private static string WriteLiteral(Part literal, Type columnType)
        {
            string quoted = "'" + literal.Text.Replace("'", "''") + "'";
            if (literal.Kind == PartKind.Boolean)
            {
                return literal.Text;
            }

            if (columnType == typeof(bool))
            {
                string value = literal.Text.Trim();
                if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    return "true";
                }

                if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    return "false";
                }
            }
            else if ((columnType == typeof(DateTime)) && (literal.Kind == PartKind.String) && TryParseSqlDate(literal.Text, out DateTime date))
            {
                string format = (date.Ticks % TimeSpan.TicksPerSecond == 0) ? "MM/dd/yyyy HH:mm:ss" : "MM/dd/yyyy HH:mm:ss.fffffff";
                return "#" + date.ToString(format, CultureInfo.InvariantCulture) + "#";
            }
            else if (IsNumericType(columnType) && (literal.Kind == PartKind.String) && literal.Text.Any(char.IsDigit) &&
                     double.TryParse(literal.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double _))
            {
                return literal.Text.Trim();
            }
            else if (((columnType == typeof(string)) || (columnType == typeof(char))) && (literal.Kind == PartKind.Number))
            {
                // A DataView does not compare text with a number.
                return quoted;
            }

            return (literal.Kind == PartKind.String) ? quoted : literal.Text;
        }

        /// <summary>
        /// Finds the column a literal is compared with: the nearest column before it, or failing
        /// that after it, within the same comparison (AND and OR bound it). Parentheses around the
        /// literal are crossed (as in IN lists); a parenthesized group beside it, such as a
        /// function's arguments, is passed over.
        /// </summary>
        private static string FindComparedColumn(List<Part> parts, int index)
        {
            for (int i = index - 1; i >= 0; i--)
            {
                if (IsComparisonBoundary(parts[i]))
                {
                    break;
                }

                if (IsSymbol(parts[i], ")"))
                {
                    i = FindGroupEdge(parts, i, -1);
                    continue;
                }

                if (parts[i].Kind == PartKind.Column)
                {
                    return parts[i].Text;
                }
            }

            for (int i = index + 1; i < parts.Count; i++)
            {
                if (IsComparisonBoundary(parts[i]) || IsSymbol(parts[i], ")"))
                {
                    break;
                }

                if (IsSymbol(parts[i], "("))
                {
                    i = FindGroupEdge(parts, i, 1);
                    continue;
                }

                if (parts[i].Kind == PartKind.Column)
                {
                    return parts[i].Text;
                }
            }

            return null;
        }

        /// <summary>
        /// Tells whether the minus at the given index is a sign rather than a subtraction.
        /// </summary>
        private static bool IsUnaryMinus(List<Part> parts, int index)
        {
            if (index == 0)
            {
                return true;
            }

            Part before = parts[index - 1];
            return (before.Kind == PartKind.Keyword) || ((before.Kind == PartKind.Symbol) && (before.Text != ")"));
        }

        private static bool IsSymbol(Part part, string symbol)
        {
            return (part.Kind == PartKind.Symbol) && (part.Text == symbol);
        }

        private static bool IsComparisonBoundary(Part part)
        {
            return (part.Kind == PartKind.Keyword) && ((part.Text == "AND") || (part.Text == "OR"));
        }

        /// <summary>
        /// Gets the index of the parenthesis matching the one at the given index, walking in the
        /// given direction; the end of the list when there is none.
        /// </summary>
        private static int FindGroupEdge(List<Part> parts, int index, int step)
        {
            int depth = 0;
            int i = index;
            for (; (i >= 0) && (i < parts.Count); i += step)
            {
                if (IsSymbol(parts[i], "("))
                {
                    depth += step;
                }
                else if (IsSymbol(parts[i], ")"))
                {
                    depth -= step;
                }

                if (depth == 0)
                {
                    return i;
                }
            }

            return i;
        }

        private static bool TryParseSqlDate(string text, out DateTime date)
        {
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date) ||
                   DateTime.TryParseExact(text.Trim(), new[] { "yyyyMMdd", "yyyyMMdd HH:mm", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFFFFFF" },
                                          CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private static bool IsNumericType(Type type)
        {
            return (type == typeof(decimal)) ||
                   ((type != null) && type.IsPrimitive && (type != typeof(bool)) && (type != typeof(char)));
        }

        /// <summary>
        /// Gets the schema's spelling of a column name, so that a name written in another case
        /// still finds its type; the name as given when the schema does not have it.
        /// </summary>
        private string ResolveColumnName(string columnName)
        {
            DataRow row = FindSchemaRow(columnName);
            return (row == null) ? columnName : (string)row[DataBuilderMetaDataConstants.ColumnNameColumn];
        }

        private DataRow FindSchemaRow(string columnName)
        {
            if ((_schemaTable == null) || !_schemaTable.Columns.Contains(DataBuilderMetaDataConstants.ColumnNameColumn))
            {
                return null;
            }

            return _schemaTable.Rows.Cast<DataRow>()
                               .FirstOrDefault(r => (r[DataBuilderMetaDataConstants.ColumnNameColumn] is string name) &&
                                                    name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Refuse(string commandText, string reason)
        {
            _logger.Info("DataView conversion: {0}: {1}", reason, commandText);
            return false;
        }

        #endregion

        #region Types and data members

        private enum PartKind
        {
            Column,
            Function,
            Keyword,
            String,
            Number,
            Boolean,
            Date,
            Symbol,
        }

        /// <summary>
        /// One piece of a condition: a column (its name), a literal (its value) or DataView text.
        /// </summary>
        private sealed class Part
        {
            public Part(PartKind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public PartKind Kind { get; }

            public string Text { get; }
        }

        private static readonly HashSet<string> DataViewFunctions = new HashSet<string> { "LEN", "ISNULL", "IIF", "TRIM", "SUBSTRING" };

        private static readonly HashSet<string> DataViewKeywords = new HashSet<string> { "AND", "OR", "NOT", "LIKE", "IN", "IS", "NULL" };

        private static readonly HashSet<string> DataViewSymbols = new HashSet<string>
        {
            "(", ")", ",", "=", "<>", "<", ">", "<=", ">=", "+", "-", "*", "/", "%",
        };

        private static Log _logger = new Log();

        #endregion
    }
}
