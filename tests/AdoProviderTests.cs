/*
 * Tests the library's ADO.NET provider against database files the library creates and against data
 * sets held in memory. CreatePartsDatabase builds a Parts file, OpenConnection opens it through
 * the client factory, and Query turns a reader into pipe-joined lines, so a whole result compares
 * as one string array. The tests cover what a SELECT returns for star and chosen fields with
 * WHERE, ORDER BY, TOP and DISTINCT. They also check how readers report schema and text chunks,
 * what GetSchema lists, and which requests throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using Seagull.Data.DataBuilder.ADOProvider;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class AdoProviderTests
    {
        // A database file made by the library: a user table Parts (ID key, Name, Qty) and a text table.
        private static string CreatePartsDatabase()
        {
            // The file takes the library's own extension; later the connection's Database reads
            // back as "Parts", the file name without folder or extension.
            string file = Path.Combine(TestFolder.Create(), "Parts" + DataBuilderDatabaseLocation.FileExtension);
            Assert.True(DataBuilderDatabaseService.Instance.CreateDatabase(file));
            using (var model = new DataBuilderDatabaseModel(false, file))
            {
                // Load must succeed before Adapter is used to build the table.
                Assert.True(model.Load());
                BtDataSetAdapter adapter = model.Adapter;
                // The User usage is what GetSchema("Tables", { "User" }) filters on later.
                DataTable parts = adapter.CreateTable("Parts", false, TableUsageTypes.User);
                adapter.CreateColumn(new BtColumnProperties("Parts", "ID") { FieldType = FieldTypeEnum.Number, Format = FormatOptionEnum.Integer });
                adapter.CreateColumn(new BtColumnProperties("Parts", "Name"));
                adapter.CreateColumn(new BtColumnProperties("Parts", "Qty") { FieldType = FieldTypeEnum.Number, Format = FormatOptionEnum.Integer });
                // The key is set once the column exists; the schema test expects IsKey True for ID
                // alone.
                Assert.True(adapter.SetColumnPrimaryKeyState("Parts", "ID", true));
                // Rows 1 and 3 share Qty 3, and Nut appears twice, which the WHERE, TOP and
                // DISTINCT tests rely on.
                parts.Rows.Add(1, "Bolt", 3);
                parts.Rows.Add(2, "Nut", 5);
                parts.Rows.Add(3, "Washer", 3);
                parts.Rows.Add(4, "Nut", 1);
                // A text-strings table gives the Tables schema a second usage to tell apart from
                // User; its TABLE_TYPE reads "TextStrings".
                Assert.True(model.CreatePredefinedTable(model.NextTableName(TableUsageTypes.TextStrings), TableUsageTypes.TextStrings));
                // Store must succeed before the model is disposed, since every test reads the file
                // afterwards.
                Assert.True(model.Store(false));
            }
            return file;
        }

        private static DbConnection OpenConnection(string file)
        {
            var factory = new DataBuilderClientFactory();
            DbConnectionStringBuilder builder = factory.CreateConnectionStringBuilder();
            ((DataBuilderDbConnectionStringBuilder)builder).DataSource = file;
            DbConnection connection = factory.CreateConnection();
            connection.ConnectionString = builder.ConnectionString;
            connection.Open();
            return connection;
        }

        // Runs a command; the first line holds the column names by ordinal, then one line per row.
        // Closing the reader closes a file connection, so it is opened again for each command.
        private static List<string> Query(DbConnection connection, string sql)
        {
            // OpenConnection has already opened the connection, so these tests expect Open to
            // accept a connection that is already open.
            connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            using (DbDataReader reader = command.ExecuteReader())
            {
                // The schema table has one row per result column, so SELECT Name, ID gives
                // ordinals 0 and 1.
                IEnumerable<int> ordinals = Enumerable.Range(0, reader.GetSchemaTable().Rows.Count);
                // The header follows result order, not table order: SELECT Name, ID gives
                // "Name|ID".
                var lines = new List<string> { string.Join("|", ordinals.Select(reader.GetName)) };
                while (reader.Read())
                {
                    // string.Join formats each boxed value, so integers print as 1 or 3 and
                    // strings as they stand.
                    lines.Add(string.Join("|", ordinals.Select(reader.GetValue)));
                }
                return lines;
            }
        }

        [Fact]
        public void SelectStarReadsEveryRowAndAWhereAloneFiltersThem()
        {
            DbConnection connection = OpenConnection(CreatePartsDatabase());
            // Database gives the file's base name.
            Assert.Equal("Parts", connection.Database);

            Assert.Equal(new[] { "ID|Name|Qty", "1|Bolt|3", "2|Nut|5", "3|Washer|3", "4|Nut|1" }, Query(connection, "SELECT * FROM Parts"));
            // With no ORDER BY the filtered rows keep stored order: IDs 1 and 3.
            Assert.Equal(new[] { "ID|Name|Qty", "1|Bolt|3", "3|Washer|3" }, Query(connection, "SELECT * FROM Parts WHERE Qty = 3"));
        }

        [Fact]
        public void AQueryOnAMissingTableLeavesTheConnectionReadyForTheNext()
        {
            DbConnection connection = OpenConnection(CreatePartsDatabase());
            DbCommand command = connection.CreateCommand();
            command.CommandText = "SELECT * FROM NoSuch";
            // An unknown table throws ArgumentException but leaves the connection Open, so the
            // next Query returns the header plus four rows, 5 lines.
            Assert.Throws<ArgumentException>(() => command.ExecuteReader());
            Assert.Equal(ConnectionState.Open, connection.State);

            Assert.Equal(5, Query(connection, "SELECT * FROM Parts").Count);
        }

        [Fact]
        public void ChosenFieldsComeInSelectOrderFilteredAndSorted()
        {
            DbConnection connection = OpenConnection(CreatePartsDatabase());

            // WHERE keeps IDs 1 and 3; DESC puts 3 first; fields come as Name then ID.
            Assert.Equal(new[] { "Name|ID", "Washer|3", "Bolt|1" }, Query(connection, "SELECT Name, ID FROM Parts WHERE Qty = 3 ORDER BY ID DESC"));
            // A bracketed field name is accepted, and <> drops both Nut rows.
            Assert.Equal(new[] { "Name", "Bolt", "Washer" }, Query(connection, "SELECT [Name] FROM Parts WHERE Name <> 'Nut'"));
        }

        [Fact]
        public void TopTakesTheFirstRowsOfTheSortedFilteredView()
        {
            DbConnection connection = OpenConnection(CreatePartsDatabase());

            // TOP applies after sorting: DESC gives 4, 3, 2, 1, and the first two are 4 and 3.
            Assert.Equal(new[] { "ID|Name|Qty", "4|Nut|1", "3|Washer|3" }, Query(connection, "SELECT TOP 2 * FROM Parts ORDER BY ID DESC"));
            // Filter, then sort, then TOP: Qty 3 keeps 1 and 3, DESC gives 3 first, TOP 1 keeps 3.
            Assert.Equal(new[] { "ID|Name|Qty", "3|Washer|3" }, Query(connection, "SELECT TOP 1 * FROM Parts WHERE Qty = 3 ORDER BY ID DESC"));
            // Without ORDER BY, TOP takes the first two stored rows.
            Assert.Equal(new[] { "Qty|Name", "3|Bolt", "5|Nut" }, Query(connection, "SELECT TOP 2 Qty, Name FROM Parts"));
        }

        /// <summary>
        /// An in-memory set with a two-column key, Row plus Shelf.
        /// </summary>
        [Fact]
        public void TopOverPartOfACompositeKeyKeepsRowsThatShareThatPart()
        {
            var dataSet = new BtDataSet();
            var adapter = new BtDataSetAdapter(dataSet);
            DataTable bins = adapter.CreateTable("Bins");
            adapter.CreateColumn(new BtColumnProperties("Bins", "Row"));
            adapter.CreateColumn(new BtColumnProperties("Bins", "Shelf"));
            Assert.True(adapter.SetColumnPrimaryKeyState("Bins", "Row", true));
            Assert.True(adapter.SetColumnPrimaryKeyState("Bins", "Shelf", true));
            bins.Rows.Add("A", "1");
            bins.Rows.Add("A", "2");
            // Both rows read "A" once Shelf is left out, yet TOP keeps both, so TOP does not
            // collapse duplicates.
            Assert.Equal(new[] { "Row", "A", "A" }, Query(new DataBuilderDbConnection(dataSet), "SELECT TOP 2 Row FROM Bins"));
        }

        [Fact]
        public void DistinctDropsDuplicateRowsInAFileAndInAnInMemoryDataSet()
        {
            DbConnection connection = OpenConnection(CreatePartsDatabase());
            // DISTINCT with ORDER BY lists Nut once among the three names.
            Assert.Equal(new[] { "Name", "Bolt", "Nut", "Washer" }, Query(connection, "SELECT DISTINCT Name FROM Parts ORDER BY Name"));

            var dataSet = new BtDataSet();
            var adapter = new BtDataSetAdapter(dataSet);
            DataTable colors = adapter.CreateTable("Colors");
            adapter.CreateColumn(new BtColumnProperties("Colors", "Color"));
            colors.Rows.Add("Red");
            colors.Rows.Add("Blue");
            colors.Rows.Add("Red");
            var embedded = new DataBuilderDbConnection(dataSet);
            Assert.Equal(new[] { "Color", "Red", "Blue", "Red" }, Query(embedded, "SELECT * FROM Colors"));
            // Without DISTINCT both Red rows come back; with it the first Red stays, keeping
            // first-seen order Red, Blue.
            Assert.Equal(new[] { "Color", "Red", "Blue" }, Query(embedded, "SELECT DISTINCT * FROM Colors"));
        }

        [Fact]
        public void ASchemaOnlyReaderDescribesTheChosenFieldsWithoutRows()
        {
            DbCommand command = OpenConnection(CreatePartsDatabase()).CreateCommand();
            command.CommandText = "SELECT Name, ID FROM Parts";
            // SchemaOnly describes the chosen fields but yields no rows, so Read is false.
            using (DbDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly))
            {
                Assert.Equal(2, reader.GetSchemaTable().Rows.Count);
                Assert.Equal("ID", reader.GetName(1));
                // Name reads as string and ID as int, the Number field with Integer format.
                Assert.Equal(typeof(string), reader.GetFieldType(0));
                Assert.Equal(typeof(int), reader.GetFieldType(1));
                // Only two fields are chosen, so ordinal 2 is out of range.
                Assert.Throws<IndexOutOfRangeException>(() => reader.GetFieldType(2));
                Assert.False(reader.Read());
            }
        }

        [Fact]
        public void GetOrdinalRefusesANameNotInTheResult()
        {
            DbCommand command = OpenConnection(CreatePartsDatabase()).CreateCommand();
            command.CommandText = "SELECT Qty, Name FROM Parts";
            using (DbDataReader reader = command.ExecuteReader())
            {
                // The lookup ignores case, so "name" finds Name at ordinal 1; ID is in the table
                // but not in the result, so it is refused.
                Assert.Equal(1, reader.GetOrdinal("name"));
                Assert.Throws<IndexOutOfRangeException>(() => reader.GetOrdinal("ID"));
            }
        }

        [Fact]
        public void GetCharsReadsATextValueInChunksAndGivesItsLength()
        {
            DbCommand command = OpenConnection(CreatePartsDatabase()).CreateCommand();
            command.CommandText = "SELECT Name FROM Parts WHERE ID = 3";
            using (DbDataReader reader = command.ExecuteReader())
            {
                Assert.True(reader.Read());
                var buffer = new char[3];
                // From offset 2 of "Washer", three characters are copied: "she".
                Assert.Equal(3, reader.GetChars(0, 2, buffer, 0, 3));
                Assert.Equal("she", new string(buffer));
                // Chunks end with 0 at the end of the value; no buffer gives the value's length.
                Assert.Equal(new long[] { 3, 3, 0 }, new long[] { 0, 3, 6 }.Select(offset => reader.GetChars(0, offset, buffer, 0, 3)));
                Assert.Equal(6, reader.GetChars(0, 0, null, 0, 0));
            }
        }

        [Fact]
        public void TheDataAdapterFillsATableNamedAfterTheSource()
        {
            var factory = new DataBuilderClientFactory();
            DbDataAdapter dataAdapter = factory.CreateDataAdapter();
            dataAdapter.SelectCommand = OpenConnection(CreatePartsDatabase()).CreateCommand();
            dataAdapter.SelectCommand.CommandText = "SELECT ID, Name FROM Parts WHERE Qty = 3";

            var dataSet = new DataSet();
            // Fill counts the two Qty 3 rows and names the table after the source, Parts, with
            // fields in SELECT order.
            Assert.Equal(2, dataAdapter.Fill(dataSet));
            DataTable parts = dataSet.Tables["Parts"];
            Assert.Equal(new[] { "ID", "Name" }, parts.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { 3, "Washer" }, parts.Rows[1].ItemArray);
        }

        [Fact]
        public void CopyResultsFillsATableOfAnotherName()
        {
            DbCommand command = OpenConnection(CreatePartsDatabase()).CreateCommand();
            command.CommandText = "SELECT Name FROM Parts WHERE Qty = 3";
            var copy = new DataTable("Copy");
            // CopyResults fills a caller's table of any name, keeps the field name Name and
            // returns the row count.
            Assert.Equal(2, ((DataBuilderDbDataReader)command.ExecuteReader()).CopyResults(copy));
            Assert.Equal("Washer", copy.Rows[1]["Name"]);
        }

        [Fact]
        public void GetSchemaListsCollectionsTablesByUsageColumnsAndKeys()
        {
            DbConnection connection = OpenConnection(CreatePartsDatabase());

            // The four collections come in this fixed order.
            Assert.Equal(new[] { "Tables", "Columns", "PrimaryKeys", "DataSourceInformation" },
                connection.GetSchema("MetaDataCollections").AsEnumerable().Select(r => r.Field<string>("CollectionName")));
            // Restricting by usage User lists Parts and leaves out the text-strings table.
            Assert.Equal(new[] { "Parts" },
                connection.GetSchema("Tables", new[] { "User" }).AsEnumerable().Select(r => r.Field<string>("TABLE_NAME")));
            Assert.Equal(new[] { "TextStrings" },
                connection.GetSchema("Tables", new[] { "TextStrings" }).AsEnumerable().Select(r => r.Field<string>("TABLE_TYPE")));

            DataTable columns = connection.GetSchema("Columns", new[] { "Parts" });
            // Each line joins ColumnName, DataTypeName and IsKey; only ID is a key.
            Assert.Equal(new[] { "ID:Int32:True", "Name:String:False", "Qty:Int32:False" },
                columns.AsEnumerable().Select(r => r["ColumnName"] + ":" + r["DataTypeName"] + ":" + r["IsKey"]));
            Assert.Equal(new[] { "ID" },
                connection.GetSchema("PrimaryKeys", new[] { "Parts" }).AsEnumerable().Select(r => r.Field<string>("ColumnName")));
        }

        [Fact]
        public void ColumnsRestrictedByATableNameAfterABlankValueCoverThatTableAlone()
        {
            // With a blank first value, the table name in the second place still restricts the
            // result to Parts.
            DataTable columns = OpenConnection(CreatePartsDatabase()).GetSchema("Columns", new[] { "", "Parts" });
            Assert.Equal(new[] { "Parts" }, columns.AsEnumerable().Select(r => r.Field<string>("TABLE_NAME")).Distinct());
        }

        [Fact]
        public void AJoinIsRefusedWithAnEmptyReader()
        {
            DbCommand command = OpenConnection(CreatePartsDatabase()).CreateCommand();
            // A join does not throw; it yields an empty reader with no rows and no schema table.
            command.CommandText = "SELECT * FROM Parts p JOIN Parts q ON p.ID = q.ID";
            using (DbDataReader reader = command.ExecuteReader())
            {
                Assert.False(reader.HasRows);
                Assert.False(reader.Read());
                Assert.Throws<InvalidOperationException>(() => reader.GetSchemaTable());
            }
        }

        [Fact]
        public void ClosedConnectionsEmptyCommandsAndUnknownNamesAreRefused()
        {
            string file = CreatePartsDatabase();
            // This connection is built from a string and never opened, so commands and GetSchema
            // throw InvalidOperationException.
            var closed = new DataBuilderDbConnection("Data Source=" + file);
            DbCommand command = closed.CreateCommand();
            command.CommandText = "SELECT * FROM Parts";
            Assert.Throws<InvalidOperationException>(() => command.ExecuteReader());
            Assert.Throws<InvalidOperationException>(() => closed.GetSchema("Tables"));

            DbConnection connection = OpenConnection(file);
            command = connection.CreateCommand();
            // Whitespace-only text is refused like empty text; an unknown collection or an unknown
            // table for Columns throws ArgumentException.
            command.CommandText = " ";
            Assert.Throws<InvalidOperationException>(() => command.ExecuteReader());
            Assert.Throws<ArgumentException>(() => connection.GetSchema("Views"));
            Assert.Throws<ArgumentException>(() => connection.GetSchema("Columns", new[] { "Nope" }));
        }

        [Fact]
        public void AConnectionStringNamingOnlyTheAttachedFileIsValid()
        {
            // AttachDBFilename alone, with no Data Source, counts as a valid connection string.
            Assert.True(new DataBuilderDbConnectionStringBuilder("AttachDBFilename=Parts.btdb").IsConnectionStringValid());
        }

        [Fact]
        public void ATransactionIsRefusedAsNotSupported()
        {
            DbConnection connection = OpenConnection(CreatePartsDatabase());
            // BeginTransaction throws NotSupportedException on an open connection.
            Assert.Throws<NotSupportedException>(() => connection.BeginTransaction());
        }
    }
}
