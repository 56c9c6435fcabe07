// Stand-in for the outside data client library: a small working replacement written from its
// callers in this library. It reads the simple single-statement SELECT the query engine runs.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Seagull.Framework.Logging;

namespace Seagull.Data.Core
{
    /// <summary>
    /// The parts of a parsed command of the form
    /// <c>SELECT [DISTINCT | ALL] [TOP n] * | field [[AS] alias][, ...] FROM table [[AS] alias]
    /// [, table | [INNER | CROSS | LEFT | RIGHT | FULL] [OUTER] JOIN table [ON condition] ...]
    /// [WHERE condition] [ORDER BY field [ASC | DESC][, ...]] [;]</c>.
    /// Names may be bracketed (<c>[My Field]</c>), double-quoted or bare, and qualified
    /// (<c>T.Field</c>, of which the last part is kept); keywords ignore case.
    /// </summary>
    public class SqlParserComponents
    {
        /// <summary>
        /// Gets the selected fields in select-list order, empty for <c>*</c>. Each is a detached
        /// column whose ColumnName is the source column's own name; an alias goes into its Caption.
        /// </summary>
        public List<DataColumn> Fields { get; } = new List<DataColumn>();

        /// <summary>
        /// Gets the WHERE condition as written, without the keyword; empty when there is none.
        /// </summary>
        public string Filter { get; private set; } = string.Empty;

        /// <summary>
        /// Gets the sub-selects found in the FROM clause, a join condition or the WHERE condition,
        /// each parsed in turn.
        /// </summary>
        public List<SqlParserComponents> Queries { get; } = new List<SqlParserComponents>();

        /// <summary>
        /// Gets the row count of TOP n; 0 when there is no TOP.
        /// </summary>
        public int TopNRows { get; private set; }

        /// <summary>
        /// Gets the ORDER BY terms in order, each <c>[Column] ASC</c> or <c>[Column] DESC</c>, so that
        /// joined with ", " they make a DataView sort. An alias of a selected field is replaced by
        /// the field's column name.
        /// </summary>
        public List<string> OrderBy { get; } = new List<string>();

        /// <summary>
        /// Gets a value telling whether duplicate rows are kept: false when the select has DISTINCT.
        /// </summary>
        public bool AllowDuplicates { get; private set; } = true;

        /// <summary>
        /// Gets the names of the tables the command reads, one entry per table reference (a table
        /// joined to itself is listed twice): those of the FROM clause in order, then those of the
        /// sub-selects.
        /// </summary>
        public List<string> Tables { get; } = new List<string>();

        /// <summary>
        /// Parses a command.
        /// </summary>
        /// <param name="commandText">The command text.</param>
        /// <param name="components">The parts of the command, or null when it cannot be parsed.</param>
        /// <returns>False when the text is not a SELECT of the form this parser reads.</returns>
        public static bool TryParse(string commandText, out SqlParserComponents components)
        {
            components = null;
            if (string.IsNullOrWhiteSpace(commandText))
            {
                return false;
            }

            List<Token> tokens = Scan(commandText);
            if (tokens == null)
            {
                _logger.Info("SQL parser: unterminated literal, name or comment in: {0}", commandText);
                return false;
            }

            var cursor = new TokenCursor(tokens, 0, tokens.Count);
            var parsed = new SqlParserComponents();
            if (!parsed.ParseSelect(commandText, cursor))
            {
                return false;
            }

            // A single statement may end with a semicolon; anything else left over is refused.
            cursor.Take(";");
            if (!cursor.AtEnd)
            {
                return Refuse(commandText, "unexpected '" + cursor.Peek().Text + "'");
            }

            components = parsed;
            return true;
        }

        #region Tokens, for this library's converters

        /// <summary>
        /// Splits text into tokens, leaving out white space and comments. String literals (with
        /// their N prefix), bracketed and double-quoted names and #date# literals are single tokens.
        /// </summary>
        /// <returns>The tokens, or null when a literal, a name or a comment is not closed.</returns>
        internal static List<string> Tokenize(string text)
        {
            return Scan(text)?.Select(t => t.Text).ToList();
        }

        /// <summary>
        /// Tells whether the token is a string literal, 'text' or N'text'.
        /// </summary>
        internal static bool IsStringLiteral(string token)
        {
            return token.StartsWith("'") || ((token.Length > 1) && ((token[0] == 'N') || (token[0] == 'n')) && (token[1] == '\''));
        }

        /// <summary>
        /// Gets the text of a string literal: the quotes and N prefix removed and doubled quotes undone.
        /// </summary>
        internal static string StringLiteralValue(string token)
        {
            int open = token.IndexOf('\'');
            return token.Substring(open + 1, token.Length - open - 2).Replace("''", "'");
        }

        /// <summary>
        /// Tells whether the token is a number.
        /// </summary>
        internal static bool IsNumber(string token)
        {
            return char.IsDigit(token[0]) || ((token[0] == '.') && (token.Length > 1));
        }

        /// <summary>
        /// Tells whether the token is a bare word: a keyword, a function, a parameter or a name.
        /// </summary>
        internal static bool IsWord(string token)
        {
            return IsWordStart(token[0]) && !IsStringLiteral(token);
        }

        /// <summary>
        /// Tells whether the token is a bracketed or double-quoted name.
        /// </summary>
        internal static bool IsQuotedName(string token)
        {
            return (token[0] == '[') || (token[0] == '"');
        }

        /// <summary>
        /// Tells whether the token can be a name: a quoted name, or a bare word that is not a
        /// reserved word or a parameter.
        /// </summary>
        internal static bool IsName(string token)
        {
            return IsQuotedName(token) ||
                   (IsWord(token) && (token[0] != '@') && !ReservedWords.Contains(token.ToUpperInvariant()));
        }

        /// <summary>
        /// Gets the name a name token stands for, with brackets or quotes removed and doubled
        /// closing characters undone.
        /// </summary>
        internal static string UnquoteName(string token)
        {
            if (token[0] == '[')
            {
                return token.Substring(1, token.Length - 2).Replace("]]", "]");
            }

            if (token[0] == '"')
            {
                return token.Substring(1, token.Length - 2).Replace("\"\"", "\"");
            }

            return token;
        }

        #endregion

        #region Parsing

        private bool ParseSelect(string text, TokenCursor cursor)
        {
            if (!cursor.TakeKeyword("SELECT"))
            {
                return Refuse(text, "not a SELECT");
            }

            if (!ParseModifiers(text, cursor) || !ParseSelectList(text, cursor))
            {
                return false;
            }

            if (!cursor.TakeKeyword("FROM"))
            {
                return Refuse(text, "FROM expected");
            }

            if (!ParseFromClause(text, cursor))
            {
                return false;
            }

            if (cursor.TakeKeyword("WHERE"))
            {
                int first = cursor.Position;
                if (!ScanCondition(text, cursor, false))
                {
                    return false;
                }

                if (cursor.Position == first)
                {
                    return Refuse(text, "empty WHERE condition");
                }

                Token firstToken = cursor.Tokens[first];
                Token lastToken = cursor.Tokens[cursor.Position - 1];
                Filter = text.Substring(firstToken.Start, lastToken.Start + lastToken.Text.Length - firstToken.Start);
            }

            if (cursor.TakeKeyword("ORDER"))
            {
                if (!cursor.TakeKeyword("BY") || !ParseOrderBy(text, cursor))
                {
                    return Refuse(text, "ORDER BY list expected");
                }
            }

            // The tables of the sub-selects come after those this select names itself.
            Tables.AddRange(Queries.SelectMany(q => q.Tables));
            return true;
        }

        private bool ParseModifiers(string text, TokenCursor cursor)
        {
            while (true)
            {
                if (cursor.TakeKeyword("DISTINCT"))
                {
                    AllowDuplicates = false;
                }
                else if (cursor.TakeKeyword("ALL"))
                {
                    AllowDuplicates = true;
                }
                else if (cursor.TakeKeyword("TOP"))
                {
                    bool inParentheses = cursor.Take("(");
                    Token count = cursor.Next();
                    // TOP 0 is refused rather than read as "no TOP".
                    if ((count == null) || !int.TryParse(count.Text, out int rows) || (rows <= 0) ||
                        (inParentheses && !cursor.Take(")")))
                    {
                        return Refuse(text, "TOP needs a whole number above 0");
                    }

                    if (cursor.IsKeyword("PERCENT") || cursor.IsKeyword("WITH"))
                    {
                        return Refuse(text, "TOP PERCENT and WITH TIES are not supported");
                    }

                    TopNRows = rows;
                }
                else
                {
                    return true;
                }
            }
        }

        private bool ParseSelectList(string text, TokenCursor cursor)
        {
            // * and T.* stand for every column, and only alone.
            if (TakeStar(cursor))
            {
                return true;
            }

            do
            {
                List<string> parts = ParseQualifiedName(cursor);
                if ((parts == null) || cursor.IsSymbol("("))
                {
                    return Refuse(text, "the select list may hold only column names");
                }

                var field = new DataColumn(parts.Last());
                string alias = ParseAlias(cursor, out bool aliasValid);
                if (!aliasValid)
                {
                    return Refuse(text, "alias expected after AS");
                }

                if (alias != null)
                {
                    field.Caption = alias;
                }

                Fields.Add(field);
            }
            while (cursor.Take(","));

            return true;
        }

        private bool ParseFromClause(string text, TokenCursor cursor)
        {
            if (!ParseTableReference(text, cursor))
            {
                return false;
            }

            while (true)
            {
                if (cursor.Take(","))
                {
                    if (!ParseTableReference(text, cursor))
                    {
                        return false;
                    }
                }
                else if (TakeJoin(cursor))
                {
                    if (!ParseTableReference(text, cursor))
                    {
                        return false;
                    }

                    if (cursor.TakeKeyword("ON"))
                    {
                        int first = cursor.Position;
                        if (!ScanCondition(text, cursor, true))
                        {
                            return false;
                        }

                        if (cursor.Position == first)
                        {
                            return Refuse(text, "empty join condition");
                        }
                    }
                }
                else
                {
                    return true;
                }
            }
        }

        private bool ParseTableReference(string text, TokenCursor cursor)
        {
            if (cursor.IsSymbol("("))
            {
                // A derived table: (SELECT ...) alias.
                if (!cursor.IsKeyword("SELECT", 1) || !ParseSubSelect(text, cursor))
                {
                    return Refuse(text, "a table or a sub-select expected");
                }
            }
            else
            {
                List<string> parts = ParseQualifiedName(cursor);
                if ((parts == null) || cursor.IsSymbol("("))
                {
                    return Refuse(text, "a table name expected");
                }

                Tables.Add(parts.Last());
            }

            ParseAlias(cursor, out bool aliasValid);
            return aliasValid || Refuse(text, "alias expected after AS");
        }

        private bool ParseOrderBy(string text, TokenCursor cursor)
        {
            do
            {
                List<string> parts = ParseQualifiedName(cursor);
                if ((parts == null) || cursor.IsSymbol("("))
                {
                    return Refuse(text, "ORDER BY takes only column names");
                }

                string name = parts.Last();
                if (parts.Count == 1)
                {
                    // A select-list alias stands for the field's column.
                    DataColumn aliased = Fields.FirstOrDefault(f => (f.Caption != f.ColumnName) && f.Caption.Equals(name, StringComparison.OrdinalIgnoreCase));
                    if (aliased != null)
                    {
                        name = aliased.ColumnName;
                    }
                }

                string direction = "ASC";
                if (cursor.TakeKeyword("DESC"))
                {
                    direction = "DESC";
                }
                else
                {
                    cursor.TakeKeyword("ASC");
                }

                OrderBy.Add("[" + name + "] " + direction);
            }
            while (cursor.Take(","));

            return true;
        }

        /// <summary>
        /// Moves past a condition, up to the clause that follows it at the same depth, parsing the
        /// sub-selects it holds.
        /// </summary>
        private bool ScanCondition(string text, TokenCursor cursor, bool isJoinCondition)
        {
            while (!cursor.AtEnd)
            {
                if (cursor.IsSymbol(";") || ClauseWords.Any(w => cursor.IsKeyword(w)) ||
                    (isJoinCondition && (cursor.IsSymbol(",") || IsJoinStart(cursor))))
                {
                    return true;
                }

                if (cursor.IsSymbol(")"))
                {
                    return Refuse(text, "unbalanced ')'");
                }

                if (cursor.IsSymbol("(") && cursor.IsKeyword("SELECT", 1))
                {
                    if (!ParseSubSelect(text, cursor))
                    {
                        return false;
                    }

                    continue;
                }

                if (cursor.IsSymbol("("))
                {
                    int close = cursor.FindClose(cursor.Position);
                    if (close < 0)
                    {
                        return Refuse(text, "unbalanced '('");
                    }

                    // Sub-selects inside the parentheses, such as A IN (SELECT ...), are found too.
                    var inner = new TokenCursor(cursor.Tokens, cursor.Position + 1, close);
                    while (!inner.AtEnd)
                    {
                        if (inner.IsSymbol("(") && inner.IsKeyword("SELECT", 1))
                        {
                            if (!ParseSubSelect(text, inner))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            inner.Next();
                        }
                    }

                    cursor.Position = close + 1;
                    continue;
                }

                cursor.Next();
            }

            return true;
        }

        /// <summary>
        /// Parses the parenthesized sub-select at the cursor into Queries and moves past it.
        /// </summary>
        private bool ParseSubSelect(string text, TokenCursor cursor)
        {
            int close = cursor.FindClose(cursor.Position);
            if (close < 0)
            {
                return Refuse(text, "unbalanced '('");
            }

            var inner = new TokenCursor(cursor.Tokens, cursor.Position + 1, close);
            var subSelect = new SqlParserComponents();
            if (!subSelect.ParseSelect(text, inner))
            {
                return false;
            }

            if (!inner.AtEnd)
            {
                return Refuse(text, "unexpected '" + inner.Peek().Text + "' in a sub-select");
            }

            Queries.Add(subSelect);
            cursor.Position = close + 1;
            return true;
        }

        /// <summary>
        /// Reads name[.name...]; null when the cursor is not at a name.
        /// </summary>
        private static List<string> ParseQualifiedName(TokenCursor cursor)
        {
            if ((cursor.Peek() == null) || !IsName(cursor.Peek().Text))
            {
                return null;
            }

            var parts = new List<string> { UnquoteName(cursor.Next().Text) };
            while (cursor.IsSymbol(".") && (cursor.Peek(1) != null) && IsName(cursor.Peek(1).Text))
            {
                cursor.Next();
                parts.Add(UnquoteName(cursor.Next().Text));
            }

            if (cursor.IsSymbol("."))
            {
                return null;
            }

            return parts.Any(p => p.Length == 0) ? null : parts;
        }

        /// <summary>
        /// Reads [AS] alias when there is one.
        /// </summary>
        /// <param name="cursor">The cursor.</param>
        /// <param name="isValid">False when AS is not followed by a name.</param>
        /// <returns>The alias, or null.</returns>
        private static string ParseAlias(TokenCursor cursor, out bool isValid)
        {
            isValid = true;
            bool hasAs = cursor.TakeKeyword("AS");
            if ((cursor.Peek() != null) && (IsName(cursor.Peek().Text) || (hasAs && IsStringLiteral(cursor.Peek().Text))))
            {
                string alias = cursor.Next().Text;
                return IsStringLiteral(alias) ? StringLiteralValue(alias) : UnquoteName(alias);
            }

            isValid = !hasAs;
            return null;
        }

        private static bool TakeStar(TokenCursor cursor)
        {
            int start = cursor.Position;
            while ((cursor.Peek() != null) && IsName(cursor.Peek().Text) && cursor.IsSymbol(".", 1))
            {
                cursor.Position += 2;
            }

            if (cursor.Take("*"))
            {
                return true;
            }

            cursor.Position = start;
            return false;
        }

        private static bool IsJoinStart(TokenCursor cursor)
        {
            int ahead = 0;
            if (cursor.IsKeyword("INNER") || cursor.IsKeyword("CROSS"))
            {
                ahead = 1;
            }
            else if (cursor.IsKeyword("LEFT") || cursor.IsKeyword("RIGHT") || cursor.IsKeyword("FULL"))
            {
                ahead = cursor.IsKeyword("OUTER", 1) ? 2 : 1;
            }

            return cursor.IsKeyword("JOIN", ahead);
        }

        private static bool TakeJoin(TokenCursor cursor)
        {
            if (!IsJoinStart(cursor))
            {
                return false;
            }

            while (!cursor.TakeKeyword("JOIN"))
            {
                cursor.Next();
            }

            return true;
        }

        private static bool Refuse(string text, string reason)
        {
            _logger.Info("SQL parser: {0} in: {1}", reason, text);
            return false;
        }

        #endregion

        #region Scanning

        private static List<Token> Scan(string text)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                char next = (i + 1 < text.Length) ? text[i + 1] : '\0';
                if (char.IsWhiteSpace(c))
                {
                    i++;
                    continue;
                }

                if ((c == '-') && (next == '-'))
                {
                    int endOfLine = text.IndexOf('\n', i);
                    i = (endOfLine < 0) ? text.Length : endOfLine + 1;
                    continue;
                }

                if ((c == '/') && (next == '*'))
                {
                    int endOfComment = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    if (endOfComment < 0)
                    {
                        return null;
                    }

                    i = endOfComment + 2;
                    continue;
                }

                int start = i;
                if ((c == '\'') || (((c == 'N') || (c == 'n')) && (next == '\'')))
                {
                    i = EndOfQuoted(text, (c == '\'') ? i : i + 1, '\'');
                }
                else if (c == '[')
                {
                    i = EndOfQuoted(text, i, ']');
                }
                else if (c == '"')
                {
                    i = EndOfQuoted(text, i, '"');
                }
                else if (c == '#')
                {
                    int close = text.IndexOf('#', i + 1);
                    i = (close < 0) ? -1 : close + 1;
                }
                else if (char.IsDigit(c) || ((c == '.') && char.IsDigit(next)))
                {
                    i = EndOfNumber(text, i);
                }
                else if (IsWordStart(c))
                {
                    while ((i < text.Length) && (char.IsLetterOrDigit(text[i]) || (text[i] == '_') || (text[i] == '@') || (text[i] == '$') || (text[i] == '#')))
                    {
                        i++;
                    }
                }
                else
                {
                    string pair = text.Substring(i, Math.Min(2, text.Length - i));
                    i += TwoCharacterSymbols.Contains(pair) ? 2 : 1;
                }

                if (i < 0)
                {
                    return null;
                }

                tokens.Add(new Token(text.Substring(start, i - start), start));
            }

            return tokens;
        }

        /// <summary>
        /// Gets the index just past the closing character of the quoted text opening at the given
        /// index, where a doubled closing character stands for itself; -1 when it is not closed.
        /// </summary>
        private static int EndOfQuoted(string text, int open, char closing)
        {
            int i = open + 1;
            while (true)
            {
                int close = text.IndexOf(closing, i);
                if (close < 0)
                {
                    return -1;
                }

                if ((close + 1 < text.Length) && (text[close + 1] == closing))
                {
                    i = close + 2;
                    continue;
                }

                return close + 1;
            }
        }

        private static int EndOfNumber(string text, int i)
        {
            while ((i < text.Length) && char.IsDigit(text[i]))
            {
                i++;
            }

            if ((i < text.Length) && (text[i] == '.'))
            {
                i++;
                while ((i < text.Length) && char.IsDigit(text[i]))
                {
                    i++;
                }
            }

            // An exponent counts only when digits follow it.
            if ((i < text.Length) && ((text[i] == 'e') || (text[i] == 'E')))
            {
                int j = i + 1;
                if ((j < text.Length) && ((text[j] == '+') || (text[j] == '-')))
                {
                    j++;
                }

                if ((j < text.Length) && char.IsDigit(text[j]))
                {
                    i = j;
                    while ((i < text.Length) && char.IsDigit(text[i]))
                    {
                        i++;
                    }
                }
            }

            return i;
        }

        private static bool IsWordStart(char c)
        {
            return char.IsLetter(c) || (c == '_') || (c == '@');
        }

        #endregion

        #region Types and data members

        /// <summary>
        /// A token and where it starts in the text.
        /// </summary>
        private sealed class Token
        {
            public Token(string text, int start)
            {
                Text = text;
                Start = start;
            }

            public string Text { get; }

            public int Start { get; }
        }

        /// <summary>
        /// A position in a range of tokens.
        /// </summary>
        private sealed class TokenCursor
        {
            public TokenCursor(List<Token> tokens, int start, int end)
            {
                Tokens = tokens;
                Position = start;
                _end = end;
            }

            public List<Token> Tokens { get; }

            public int Position { get; set; }

            public bool AtEnd => Position >= _end;

            public Token Peek(int ahead = 0)
            {
                return (Position + ahead < _end) ? Tokens[Position + ahead] : null;
            }

            public Token Next()
            {
                return AtEnd ? null : Tokens[Position++];
            }

            public bool IsKeyword(string keyword, int ahead = 0)
            {
                Token token = Peek(ahead);
                return (token != null) && IsWord(token.Text) && token.Text.Equals(keyword, StringComparison.OrdinalIgnoreCase);
            }

            public bool IsSymbol(string symbol, int ahead = 0)
            {
                Token token = Peek(ahead);
                return (token != null) && (token.Text == symbol);
            }

            public bool TakeKeyword(string keyword)
            {
                if (!IsKeyword(keyword))
                {
                    return false;
                }

                Position++;
                return true;
            }

            public bool Take(string symbol)
            {
                if (!IsSymbol(symbol))
                {
                    return false;
                }

                Position++;
                return true;
            }

            /// <summary>
            /// Gets the index of the ')' matching the '(' at the given index, or -1.
            /// </summary>
            public int FindClose(int open)
            {
                int depth = 0;
                for (int i = open; i < _end; i++)
                {
                    if (Tokens[i].Text == "(")
                    {
                        depth++;
                    }
                    else if ((Tokens[i].Text == ")") && (--depth == 0))
                    {
                        return i;
                    }
                }

                return -1;
            }

            private readonly int _end;
        }

        /// <summary>
        /// Words that end a condition at its own depth.
        /// </summary>
        private static readonly string[] ClauseWords =
        {
            "WHERE", "ORDER", "GROUP", "HAVING", "UNION", "EXCEPT", "INTERSECT", "INTO", "OPTION", "FOR", "LIMIT", "OFFSET",
        };

        /// <summary>
        /// Words that cannot be bare names or aliases.
        /// </summary>
        private static readonly HashSet<string> ReservedWords = new HashSet<string>(ClauseWords)
        {
            "SELECT", "FROM", "BY", "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "CROSS", "OUTER", "APPLY", "ON", "AS", "AND", "OR",
            "NOT", "IN", "IS", "NULL", "LIKE", "BETWEEN", "EXISTS", "DISTINCT", "ALL", "TOP", "PERCENT", "WITH", "ASC", "DESC",
            "CASE", "WHEN", "THEN", "ELSE", "END", "ESCAPE",
        };

        private static readonly HashSet<string> TwoCharacterSymbols = new HashSet<string>
        {
            "<>", "!=", "<=", ">=", "!<", "!>", "||",
        };

        private static Log _logger = new Log();

        #endregion
    }
}
