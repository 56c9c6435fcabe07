/*
 * Builds SQL Server T-SQL text from DataTable schemas and simple values: bracketed identifiers,
 * WHERE fragments, CREATE TABLE scripts with their constraints and index, and single-table
 * statements. SqlGenerator fills the tokens and composite format strings held in SqlKeyWords.
 * Identifiers placed inside [...] go through EscapeBrackets, and literals placed inside '...' go
 * through EscapeQuotes. GenerateCreateTableSql walks the columns, gets each SQL type and a set of
 * flags from ConfigureColumnType, and gathers default and unique constraints as ALTER TABLE
 * statements that come after the CREATE TABLE, followed by a CREATE INDEX over the key columns.
 * Most of the string helpers return blank input as it is instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder.SqlServer
{
    public static class SqlGenerator
    {
        #region Sql String Generation

        /// <summary>
        /// Wraps the name in square brackets unless it already starts with '['. Null or whitespace
        /// comes back unchanged. Example: "Order Date" gives "[Order Date]", and "[Id]" is returned
        /// as it is.
        /// </summary>
        public static string SqlNameOf(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return name;
            }

            if (name.StartsWith(SqlKeyWords.OpenBracket))
            {
                return name;
            }

            return SqlKeyWords.OpenBracket + name + SqlKeyWords.CloseBracket;
        }

        /// <summary>
        /// Lists every column explicitly in table order, each one bracketed with ']' doubled, then
        /// adds FROM [table] and appends the where clause verbatim after a space. A null table
        /// gives null. Example: columns Id and Name of table People with "WHERE Id &gt; 3" give
        /// "SELECT [Id], [Name] FROM [People] WHERE Id &gt; 3". The LessThan-style builders below
        /// produce clauses that already start with WHERE.
        /// </summary>
        public static string CreateSelect(DataTable table, string whereClause)
        {
            if (table is null)
            {
                return null;
            }

            // _builder is [ThreadStatic], so each thread creates its own builder lazily on first
            // use here and clears it on every call.
            _builder = _builder ?? new StringBuilder();
            _builder.Clear();

            _builder.AppendFormat("{0} ", SqlKeyWords.SelectCommand);

            int count = 0;

            foreach (DataColumn col in table.Columns)
            {
                // count++ > 0 is false only for the first column, so every column except the first
                // gets a leading separator.
                if (count++ > 0)
                {
                    _builder.Append(", ");
                }

                _builder.AppendFormat("[{0}]", EscapeBrackets(col.ColumnName));
            }

            _builder.AppendFormat(" FROM [{0}]", EscapeBrackets(table.TableName));
            if (!string.IsNullOrWhiteSpace(whereClause))
            {
                _builder.AppendFormat(" {0}", whereClause);
            }

            return _builder.ToString();
        }

        /// <summary>
        /// Joins WHERE, the column name, the operator and the parameter with single spaces. The
        /// column name is used verbatim, so callers bracket it themselves (for example with
        /// SqlNameOf), and the parameter is rendered by its own ToString. Example: "[Age]" gives
        /// "WHERE [Age] &lt; " followed by that text. GreaterThan, IsEqual and NotEqual below have
        /// the same shape with a different operator.
        /// </summary>
        public static string LessThan<T>(string columnName, ISqlQueryParam<T> value)
        {
            return string.Join(SqlKeyWords.Space,
                               SqlKeyWords.Where,
                               columnName,
                               SqlKeyWords.Less,
                               value);
        }

        public static string GreaterThan<T>(string columnName, ISqlQueryParam<T> value)
        {
            return string.Join(SqlKeyWords.Space,
                               SqlKeyWords.Where,
                               columnName,
                               SqlKeyWords.Greater,
                               value);
        }

        public static string IsEqual<T>(string columnName, ISqlQueryParam<T> value)
        {
            return string.Join(SqlKeyWords.Space,
                               SqlKeyWords.Where,
                               columnName,
                               SqlKeyWords.Equal,
                               value);
        }

        public static string NotEqual<T>(string columnName, ISqlQueryParam<T> value)
        {
            return string.Join(SqlKeyWords.Space,
                               SqlKeyWords.Where,
                               columnName,
                               SqlKeyWords.NotEq,
                               value);
        }

        /// <summary>
        /// Builds a LIKE clause from value.Value with single quotes doubled, placed into the
        /// N'{0}%' pattern. Example: column Name and value O'Br give "WHERE Name LIKE N'O''Br%'".
        /// EndsWith and Contains differ only in where the % wildcards go.
        /// </summary>
        public static string BeginsWith<T>(string columnName, ISqlQueryParam<T> value)
        {
            return string.Join(SqlKeyWords.Space,
                               SqlKeyWords.Where,
                               columnName,
                               SqlKeyWords.Like,
                               string.Format(SqlKeyWords.BeginsWith, EscapeQuotes(value.Value)));
        }

        public static string EndsWith<T>(string columnName, ISqlQueryParam<T> value)
        {
            return string.Join(SqlKeyWords.Space,
                               SqlKeyWords.Where,
                               columnName,
                               SqlKeyWords.Like,
                               string.Format(SqlKeyWords.EndsWith, EscapeQuotes(value.Value)));
        }

        public static string Contains<T>(string columnName, ISqlQueryParam<T> value)
        {
            return string.Join(SqlKeyWords.Space,
                               SqlKeyWords.Where,
                               columnName,
                               SqlKeyWords.Like,
                               string.Format(SqlKeyWords.Contains, EscapeQuotes(value.Value)));
        }

        /// <summary>
        /// String values become N'...' literals with quotes doubled. Every other value goes through
        /// Convert.ToString with the invariant culture, so 1.5 stays "1.5" on any machine. Example:
        /// ["a", "b'c"] on Col gives "WHERE Col IN ( N'a',N'b''c' )"; the outer single-space join
        /// puts the spaces inside the parentheses.
        /// </summary>
        public static string WhereIn<T>(string columnName, IEnumerable<T> values)
        {
            return string.Join(SqlKeyWords.Space,
                               SqlKeyWords.Where,
                               columnName,
                               SqlKeyWords.In,
                               SqlKeyWords.OpenBrace,
                               string.Join(SqlKeyWords.Comma, values.Select(value => value is string
                                   ? SqlKeyWords.UnicodePrefix + SqlKeyWords.Quote + EscapeQuotes(value) + SqlKeyWords.Quote
                                   : Convert.ToString(value, CultureInfo.InvariantCulture))),
                               SqlKeyWords.CloseBrace);
        }

        /// <summary>
        /// Produces one script. It holds CREATE TABLE with the column definitions and an optional
        /// PRIMARY KEY constraint, then one ALTER TABLE per default or unique constraint, then a
        /// CREATE INDEX over the key columns. Separate builders keep these sections apart so the
        /// constraints are written only after the table statement has closed.
        /// </summary>
        public static string GenerateCreateTableSql(DataTable table)
        {
            StringBuilder createString = new StringBuilder();
            StringBuilder constraintBuilder = new StringBuilder();
            StringBuilder indexBuilder = new StringBuilder();
            StringBuilder primaryKeyConstraint = new StringBuilder();

            string unescapedTableName = table.TableName;

            // The name is escaped once here. The format strings add the surrounding brackets, and
            // ConstraintName is also given the escaped form.
            string tableName = EscapeBrackets(unescapedTableName);

            createString.AppendFormat(SqlKeyWords.CreateTableFormat, tableName);

            foreach (DataColumn column in table.Columns)
            {
                string unescapedColumnName = column.ColumnName;
                string columnName = EscapeBrackets(unescapedColumnName);

                // Each column starts on a new tab-indented line, and ConfigureColumnType appends
                // its type straight after the name.
                createString.AppendFormat("\n\t[{0}]", columnName);

                ColumnFlags flags = ConfigureColumnType(column, createString);

                // Identity columns get IDENTITY(seed,step), for example " IDENTITY(1,1)". Because
                // of the else-if, they never get a default constraint.
                if (column.AutoIncrement)
                {
                    createString.AppendFormat(
                        SqlKeyWords.IdentityKeyFormat,
                        column.AutoIncrementSeed,
                        column.AutoIncrementStep);
                }
                else if (column.DefaultValue != null && column.DefaultValue != DBNull.Value)
                {
                    // NoDefault is set only for DateTime columns. For those, the default comes
                    // from XML in the column Caption instead of from DefaultValue.
                    if (!flags.HasFlag(ColumnFlags.NoDefault))
                    {
                        if (flags.HasFlag(ColumnFlags.Boolean))
                        {
                            // bit columns take 0 or 1, so a default of true becomes DEFAULT (1).
                            var intDefault = (bool)column.DefaultValue ? 1 : 0;
                            constraintBuilder.AppendFormat(
                                SqlKeyWords.DefaultConstraintFormat,
                                tableName,
                                ConstraintName("DF", tableName, columnName),
                                intDefault,
                                columnName);
                        }
                        else if (flags.HasFlag(ColumnFlags.Numeric))
                        {
                            // The invariant culture keeps '.' as the decimal separator, so a
                            // default of 2.5 is written as DEFAULT (2.5) whatever the current
                            // culture is.
                            constraintBuilder.AppendFormat(
                                CultureInfo.InvariantCulture,
                                SqlKeyWords.DefaultConstraintFormat,
                                tableName,
                                ConstraintName("DF", tableName, columnName),
                                column.DefaultValue ?? 0,
                                columnName);
                        }
                        else
                        {
                            // A default that already starts with a quote is taken as a finished
                            // SQL literal and inserted raw. Any other default has its quotes
                            // doubled and is wrapped in quotes, for example it's becomes DEFAULT
                            // ('it''s').
                            var defaultValue = column.DefaultValue.ToString();
                            if (defaultValue.StartsWith("'"))
                            {
                                constraintBuilder.AppendFormat(
                                    SqlKeyWords.DefaultConstraintFormat,
                                    tableName,
                                    ConstraintName("DF", tableName, columnName),
                                    defaultValue,
                                    columnName);
                            }
                            else
                            {
                                constraintBuilder.AppendFormat(
                                    SqlKeyWords.DefaultQuotedStringConstraintFormat,
                                    tableName,
                                    ConstraintName("DF", tableName, columnName),
                                    EscapeQuotes(defaultValue),
                                    columnName);
                            }
                        }
                    }
                    else
                    {
                        // The Caption must be XML with a defaultValue element, and that element's
                        // inner text is used verbatim as the default expression. Invalid XML, or a
                        // missing element (its node is null), throws. The error message is logged
                        // as an assertion and the error is rethrown wrapped in
                        // DataBuilderDatabaseException.
                        try
                        {
                            var doc = new XmlDocument();
                            doc.LoadXml(column.Caption);
                            constraintBuilder.AppendFormat(
                                SqlKeyWords.DefaultConstraintFormat,
                                tableName,
                                ConstraintName("DF", tableName, columnName),
                                doc.GetElementsByTagName("defaultValue")[0].InnerText,
                                columnName);
                        }
                        catch (Exception error)
                        {
                            _logger.Assert(error.Message);
                            throw new DataBuilderDatabaseException(error, DataBuilderDatabaseErrorCode.None);
                        }
                    }
                }

                // A unique column gets its own UNIQUE constraint named UK_<table>_<column>.
                if (column.Unique)
                {
                    constraintBuilder.AppendFormat(
                        SqlKeyWords.UniqueConstraintFormat,
                        tableName,
                        ConstraintName("UK", tableName, columnName),
                        columnName);
                }

                // NOT NULL comes after the type and after any IDENTITY clause.
                if (!column.AllowDBNull)
                {
                    createString.AppendFormat(" {0}", SqlKeyWords.NotNull);
                }

                // Every column ends with a comma. The last one is either followed by the PRIMARY
                // KEY constraint or removed when the table has no key.
                createString.Append(',');
            }

            // Builds the bracketed, comma-separated list of key columns for the index, leaving out
            // the separator after the last key by comparing references. The index is named after
            // the last key column: keys A and B on table T give CREATE INDEX [IDX_T_B] ON [T]
            // ([A], [B]).
            if (table.PrimaryKey != null && table.PrimaryKey.Length > 0)
            {
                primaryKeyConstraint.Clear();
                var last = table.PrimaryKey.Last();
                foreach (var primaryKey in table.PrimaryKey)
                {
                    primaryKeyConstraint.AppendFormat("[{0}]", EscapeBrackets(primaryKey.ColumnName));
                    if (ReferenceEquals(primaryKey, last))
                    {
                        continue;
                    }
                    primaryKeyConstraint.Append(", ");
                }

                indexBuilder.AppendFormat(
                    SqlKeyWords.CreateIndexFormat,
                    ConstraintName("IDX", tableName, EscapeBrackets(last.ColumnName)),
                    tableName,
                    primaryKeyConstraint.ToString());
            }

            // The key constraint becomes the final item of the column list and uses up the
            // trailing comma. Its own comma after the last key is removed before ')' closes it.
            // Example: keys A and B on table My T give CONSTRAINT [PK_My_T] PRIMARY KEY ([A],[B]).
            if (table.PrimaryKey.Length > 0)
            {
                var pkConstraint = new StringBuilder();
                pkConstraint.AppendFormat(SqlKeyWords.PrimaryKeyConstraintFormat, SpaceFreeName(tableName));

                foreach (var primaryKey in table.PrimaryKey)
                {
                    pkConstraint.AppendFormat("[{0}],", EscapeBrackets(primaryKey.ColumnName));
                }

                pkConstraint.Remove(pkConstraint.Length - 1, 1);
                pkConstraint.Append(")");

                createString.Append(pkConstraint);
            }
            else
            {
                // With no key, the comma after the last column is removed instead.
                createString.Remove(createString.Length - 1, 1);
            }

            // Closes the column list, then appends the constraint statements. Each of them already
            // starts with a newline and ends with ';'.
            if (constraintBuilder.Length > 0)
            {
                createString.AppendFormat("\n);\n{0}", constraintBuilder.ToString());
            }
            else
            {
                createString.Append("\n);");
            }

            if (indexBuilder.Length > 0)
            {
                // The index statement comes last, after every constraint statement.
                createString.AppendFormat("\n{0};", indexBuilder.ToString());
            }

            return createString.ToString();
        }

        /// <summary>
        /// This and the next three builders return blank names unchanged. The others bracket-escape
        /// the name, but the exists check doubles quotes because the name sits inside an N'...'
        /// literal. That check returns a single 1 or 0.
        /// </summary>
        public static string GenerateSelectAllSql(string tableName)
        {
            return string.IsNullOrWhiteSpace(tableName)
                ? tableName
                : string.Format(SqlKeyWords.SelectAllFormat, EscapeBrackets(tableName));
        }

        public static string GenerateTableExistsSql(string tableName)
        {
            return string.IsNullOrWhiteSpace(tableName)
                ? tableName
                : string.Format(SqlKeyWords.TableExistsFormat, EscapeQuotes(tableName));
        }

        public static string GenerateClearTableSql(string tableName)
        {
            return string.IsNullOrWhiteSpace(tableName)
                ? tableName
                : string.Format(SqlKeyWords.ClearDataFormat, EscapeBrackets(tableName));
        }

        public static string GenerateDeleteTableSql(string tableName)
        {
            return string.IsNullOrWhiteSpace(tableName)
                ? tableName
                : string.Format(SqlKeyWords.DropTableFormat, EscapeBrackets(tableName));
        }

        /// <summary>
        /// The old name is checked first, and whichever argument is blank is returned. Otherwise
        /// the result is sp_rename with both names bracketed and escaped.
        /// </summary>
        public static string GenerateRenameTableSql(string oldName, string newName)
        {
            if (string.IsNullOrWhiteSpace(oldName))
            {
                return oldName;
            }

            return string.IsNullOrWhiteSpace(newName)
                ? newName
                : string.Format(SqlKeyWords.RenameTableFormat, EscapeBrackets(oldName), EscapeBrackets(newName));
        }

        /// <summary>
        /// Removes every '(' and ')'; replacing with null deletes the matches. Blank input gives
        /// null. Example: "Total (USD)" becomes "Total USD".
        /// </summary>
        public static string UnParenthesizeName(string name)
        {
            return
                string.IsNullOrWhiteSpace(name)
                    ? null
                    : name.Replace("(", null).Replace(")", null);
        }

        /// <summary>
        /// Turns spaces into underscores for use in constraint names, for example "Order Items"
        /// becomes "Order_Items". Blank input gives null.
        /// </summary>
        public static string SpaceFreeName(string name)
        {
            return string.IsNullOrWhiteSpace(name) ? null : name.Replace(' ', '_');
        }

        #endregion

        #region Private Implementation

        /// <summary>
        /// Appends a leading space and the SQL type for the column's CLR type, and returns flags
        /// that steer default handling. ToLower makes the match case-insensitive. Boolean maps to
        /// bit; Int16, Int32, Int64, Single, Double and Decimal are Numeric; DateTime is NoDefault.
        /// String, byte[] and unmatched types get no flag, and unmatched types fall through to
        /// nvarchar.
        /// </summary>
        private static ColumnFlags ConfigureColumnType(DataColumn column, StringBuilder columnSql)
        {
            //We are going to switch on the string representation of the 
            //column DataType. We can't base the switch on the actual types
            //because the switch must be on a const value, and 
            //system type aren't considered const because they
            //can be created at runtime.
            ColumnFlags flags = 0;

            switch (column.DataType.FullName.ToLower())
            {
                case "system.boolean":
                    columnSql.Append(" bit");
                    flags |= ColumnFlags.Boolean;
                    break;
                case "system.byte[]":
                    columnSql.Append(" varbinary(max)");
                    break;
                case "system.int16":
                    columnSql.Append(" smallint");
                    flags |= ColumnFlags.Numeric;
                    break;
                case "system.int32":
                    columnSql.Append(" int");
                    flags |= ColumnFlags.Numeric;
                    break;
                case "system.int64":
                    columnSql.Append(" bigint");
                    flags |= ColumnFlags.Numeric;
                    break;
                case "system.datetime":
                    columnSql.Append(" datetime");
                    flags |= ColumnFlags.NoDefault;
                    break;
                case "system.string":
                    // A MaxLength of -1 means no limit and gives nvarchar(max). Otherwise the
                    // length is used directly, so 50 gives nvarchar(50).
                    if (column.MaxLength != -1)
                    {
                        columnSql.AppendFormat($" nvarchar({ column.MaxLength})");
                    }
                    else
                    {
                        columnSql.Append(" nvarchar(max)");
                    }

                    break;
                case "system.single":
                    columnSql.Append(" float");
                    flags |= ColumnFlags.Numeric;
                    break;
                case "system.double":
                    columnSql.Append(" float");
                    flags |= ColumnFlags.Numeric;
                    break;
                case "system.decimal":
                    columnSql.AppendFormat(" decimal(18, 6)");
                    flags |= ColumnFlags.Numeric;
                    break;
                default:
                    if (column.MaxLength != -1)
                    {
                        columnSql.AppendFormat($" nvarchar({column.MaxLength})");
                    }
                    else
                    {
                        columnSql.AppendFormat(" nvarchar(max)");
                    }

                    break;
            }

            return flags;
        }

        /// <summary>
        /// Builds a bracketed constraint name from the prefix, table and column with spaces turned
        /// into underscores. Example: ("DF", "My Table", "Col 1") gives "[DF_My_Table_Col_1]". The
        /// names passed in are already bracket-escaped.
        /// </summary>
        private static string ConstraintName(string prefix, string tableName, string columnName)
        {
            return $"[{prefix}_{SpaceFreeName(tableName)}_{SpaceFreeName(columnName)}]";
        }

        /// <summary>
        /// Doubles ']' so that a name can sit inside [...], for example "a]b" becomes "a]]b". Null
        /// passes through as null.
        /// </summary>
        private static string EscapeBrackets(string name)
        {
            return name?.Replace("]", "]]");
        }

        private static string EscapeQuotes(object value)
        {
            // Takes the value's ToString and doubles single quotes so that it can sit inside a
            // '...' literal. Null gives null.
            return value?.ToString().Replace("'", "''");
        }

        /// <summary>
        /// Holds one builder per thread so that concurrent CreateSelect calls do not share state.
        /// </summary>
        [ThreadStatic]
        private static StringBuilder _builder;
        /// <summary>
        /// Used only to record a failure while reading a DateTime default from the column Caption.
        /// </summary>
        private static Log _logger = new Log();
        /// <summary>
        /// Each flag is a separate bit so flags can be combined; zero means none of them.
        /// </summary>
        [Flags]
        private enum ColumnFlags
        {
            Boolean = 0x01,
            Numeric = 0x02,
            NoDefault = 0x04
        }

        #endregion
    }

    /// <summary>
    /// Holds the tokens and composite format strings the generator joins or fills with
    /// string.Format. Placeholders such as {0} receive names that have already been escaped.
    /// </summary>
    internal static class SqlKeyWords
    {
        #region static fields

        public static readonly string Quote = "'";
        public static readonly string UnicodePrefix = "N";
        public static readonly string DeleteCommand = "DELETE FROM";
        public static readonly string InsertCommand = "INSERT INTO";
        public static readonly string SelectCommand = "SELECT";
        public static readonly string UpdateCommand = "UPDATE";
        public static readonly string And = "AND";
        public static readonly string Or = "OR";
        public static readonly string Set = "SET";
        public static readonly string Values = "VALUES";
        public static readonly string Where = "WHERE";
        public static readonly string In = "IN";
        public static readonly string Like = "LIKE";
        public static readonly string NotNull = "NOT NULL";
        public static readonly string Equal = "=";
        public static readonly string Greater = ">";
        public static readonly string Less = "<";
        public static readonly string NotEq = "<>";
        /// <summary>
        /// The N prefix makes these Unicode literals, and % marks where any run of characters may
        /// match.
        /// </summary>
        public static readonly string BeginsWith = "N'{0}%'";
        public static readonly string EndsWith = "N'%{0}'";
        public static readonly string Contains = "N'%{0}%'";
        public static readonly string OpenBrace = "(";
        public static readonly string CloseBrace = ")";
        public static readonly string OpenBracket = "[";
        public static readonly string CloseBracket = "]";
        public static readonly string Comma = ",";
        public static readonly string Space = " ";
        public static readonly string IsSelected = "IsSelected";
        public static readonly string IsIndexed = "IsIndexed";
        public static readonly string TableName = "TABLE_NAME";
        public static readonly string TableType = "TABLE_TYPE";
        public static readonly string TablesCollectionName = "Tables";
        public static readonly string BaseTable = "BASE TABLE";
        public static readonly string ColumnsCollectionName = "Columns";
        public static readonly string ColumnName = "COLUMN_NAME";
        public static readonly string ColumnDefault = "COLUMN_DEFAULT";
        public static readonly string SchemaColumnName = "SchemaName";
        public static readonly string TableNameColumnName = "TableName";
        public static readonly string ColumnNameColumnName = "ColumnName";
        public static readonly string UniqueColumnName = "IsUniqueIndex";
        /// <summary>
        /// {0} to {3} are the column aliases for schema, table, unique flag and column name, and
        /// {4} is the table name inside a quoted literal. The rows list primary-key and unique
        /// indexes first, with each index's columns in key order.
        /// </summary>
        public static readonly string ListIndexesSql = "SELECT  OBJECT_SCHEMA_NAME(ind.object_id) AS {0} -- SchemaName\r\n" +
            "      , OBJECT_NAME(ind.object_id) AS {1} -- TableName\r\n" +
            "      , ind.name AS IndexName\r\n" +
            "      , ind.is_primary_key AS IsPrimaryKey\r\n" +
            "      , ind.is_unique AS {2} -- IsUniqueIndex\r\n" +
            "      , col.name AS {3} -- ColumnName\r\n" +
            "      , ic.is_included_column AS IsIncludedColumn\r\n" +
            "      , ic.key_ordinal AS ColumnOrder\r\n" +
            "FROM    sys.indexes ind\r\n" +
            "        INNER JOIN sys.index_columns ic\r\n" +
            "            ON ind.object_id = ic.object_id\r\n" +
            "               AND ind.index_id = ic.index_id\r\n" +
            "        INNER JOIN sys.columns col\r\n" +
            "            ON ic.object_id = col.object_id\r\n" +
            "               AND ic.column_id = col.column_id\r\n" +
            "        INNER JOIN sys.tables t\r\n" +
            "            ON ind.object_id = t.object_id\r\n" +
            "WHERE   OBJECT_NAME(ind.object_id) = '{4}' -- Actual table name\r\n" +
            "ORDER BY OBJECT_SCHEMA_NAME(ind.object_id) --SchemaName\r\n" +
            "      , OBJECT_NAME(ind.object_id) --TableName\r\n" +
            "      , ind.is_primary_key DESC\r\n" +
            "      , ind.is_unique DESC\r\n" +
            "      , ind.name --IndexName\r\n" +
            "      , ic.key_ordinal";
        /// <summary>
        /// Returns three result sets: the named table's rows followed by two fixed property tables.
        /// </summary>
        public static readonly string SelectFormat = "SELECT * from [{0}]; SELECT * from _BARTENDER_TableProperties; SELECT * from _BARTENDER_ColumnProperties";
        public static readonly string CreateIndexFormat = "\nCREATE INDEX {0} ON [{1}] ({2});";
        public static readonly string CreateTableFormat = "CREATE TABLE [{0}] (";
        public static readonly string IdentityKeyFormat = " IDENTITY({0},{1})";
        /// <summary>
        /// Each constraint is its own ALTER TABLE statement, and {1} receives a name that
        /// ConstraintName has already bracketed. The quoted variant wraps the value in '...'.
        /// </summary>
        public static readonly string DefaultConstraintFormat = "\nALTER TABLE [{0}] ADD CONSTRAINT {1} DEFAULT ({2}) FOR [{3}];";
        public static readonly string DefaultQuotedStringConstraintFormat = "\nALTER TABLE [{0}] ADD CONSTRAINT {1} DEFAULT ('{2}') FOR [{3}];";
        public static readonly string PrimaryKeyConstraintFormat = "\n\tCONSTRAINT [PK_{0}] PRIMARY KEY (";
        public static readonly string UniqueConstraintFormat = "\nALTER TABLE [{0}] ADD CONSTRAINT {1} UNIQUE ([{2}]);";
        public static readonly string ClearDataFormat = "DELETE FROM [{0}]";
        public static readonly string DropTableFormat = "DROP TABLE [{0}]";
        /// <summary>
        /// sp_rename is given the old and new names, both bracketed.
        /// </summary>
        public static readonly string RenameTableFormat = "sp_rename [{0}], [{1}]";
        public static readonly string SelectAllFormat = "SELECT * FROM [{0}]";
        public static readonly string TableExistsFormat = "IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = N'{0}')) SELECT 1 ELSE SELECT 0";

        #endregion
    }

}
