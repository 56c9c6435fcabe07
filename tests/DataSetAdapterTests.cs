/*
 * Exercises BtDataSetAdapter, which edits the tables and columns of a BtDataSet and keeps their
 * extra column and table properties. The first test edits a table through a new
 * DataBuilderDatabaseModel and writes it with Create. It then reopens the file with Load to show
 * that column order, keys, limits, defaults, auto numbers, field types, formats and grid settings
 * were stored. The other tests use an adapter over a bare BtDataSet to check column moves, field
 * types for a table added directly, a failed Store, and type conversion of columns that already
 * hold rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Seagull.Data.DataBuilder.Serialization;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class DataSetAdapterTests
    {
        [Fact]
        public void TablesAndColumnsAreEditedAndTheirPropertiesStored()
        {
            // A new GUID folder under the temp path keeps this file apart from other runs. The
            // folder is created before the model writes to it.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "Edit.btdb");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // These bytes are compared after reload to show the grid view config is stored
            // unchanged.
            byte[] config = { 1, 2, 3 };

            // In these tests the model built with true is followed by Create, which writes the
            // file, and the one built with false below is followed by Load.
            using (var model = new DataBuilderDatabaseModel(true, file))
            {
                BtDataSetAdapter adapter = model.Adapter;
                // The table variable is used after the rename, when rows are added, because the
                // rename changes the name of this same DataTable object.
                DataTable table = adapter.CreateTable("Draft");
                adapter.CreateColumn(new BtColumnProperties("Draft", "Code"));
                // A column created without a FieldType comes back as Text after reload, Number
                // comes back as decimal and AutoNumber as int.
                adapter.CreateColumn(new BtColumnProperties("Draft", "Qty") { FieldType = FieldTypeEnum.Number });
                adapter.CreateColumn(new BtColumnProperties("Draft", "Note"));
                adapter.CreateColumn(new BtColumnProperties("Draft", "Row") { FieldType = FieldTypeEnum.AutoNumber });
                Assert.True(adapter.RenameTable("Draft", "Parts"));
                // CreateTable returns null for a name already in use, here the name of the renamed
                // table.
                Assert.Null(adapter.CreateTable("Parts"));
                Assert.NotNull(adapter.CreateTable("Scratch"));
                Assert.True(adapter.RemoveTable("Scratch"));

                Assert.True(adapter.RenameColumn("Parts", "Note", "Remark"));
                // Remark is moved to ordinal 0 and then removed, and its properties go with it, so
                // the FieldType lookup gives null.
                Assert.True(adapter.MoveColumn("Parts", "Remark", 0));
                Assert.Equal(0, adapter.FindColumn("Parts", "Remark").Ordinal);
                Assert.True(adapter.RemoveColumn("Parts", "Remark", true));
                Assert.Null(adapter.FindColumn("Parts", "Remark"));
                Assert.Null(adapter.GetColumnProperty("Parts", "Remark", ColumnPropertyName.FieldType));

                Assert.True(adapter.SetColumnPrimaryKeyState("Parts", "Code", true));
                Assert.True(adapter.SetColumnMaxLength("Parts", "Code", 8));
                Assert.True(adapter.SetColumnUnique("Parts", "Qty", true));
                // The default of 1m fills Qty for the row added below with only a Code, so the
                // reload shows 1 and 4.
                Assert.True(adapter.SetColumnDefaultValue("Parts", "Qty", 1m));
                Assert.True(adapter.SetColumnAutoIncrement("Parts", "Row", true));
                // With seed 10 and step 5, the two rows are numbered 10 and 15.
                Assert.True(adapter.SetColumnAutoIncrementSeed("Parts", "Row", 10));
                Assert.True(adapter.SetColumnAutoIncrementStep("Parts", "Row", 5));
                Assert.True(adapter.SetColumnProperty("Parts", "Code", ColumnPropertyName.Indexed, true));
                Assert.True(adapter.SetColumnProperty("Parts", "Code", ColumnPropertyName.Validation, "[A-Z]+"));
                // The list is read back as the same two strings in order.
                Assert.True(adapter.SetColumnProperty("Parts", "Code", ColumnPropertyName.Values, new List<string> { "AB", "CD" }));
                // The format is stored as the enum name string and read back as
                // FormatOptionEnum.Currency.
                Assert.True(adapter.SetColumnProperty("Parts", "Qty", ColumnPropertyName.Format, FormatOptionEnum.Currency.ToString()));
                Assert.True(adapter.SetTableGridViewConfig("Parts", config));
                Assert.True(adapter.SetTableGridCurrentView("Parts", 2));

                // Rows.Add fills columns in order, so the first row sets only Code and the second
                // sets Code and Qty.
                table.Rows.Add("AB");
                table.Rows.Add("CD", 4m);
                Assert.True(model.Create());
            }

            using (var model = new DataBuilderDatabaseModel(false, file))
            {
                Assert.True(model.Load());
                BtDataSetAdapter adapter = model.Adapter;
                DataTable table = adapter.GetTable("Parts");
                // Remark is gone and the other three columns keep their creation order.
                Assert.Equal(new[] { "Code", "Qty", "Row" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                Assert.True(adapter.GetColumnIsPrimaryKey("Parts", "Code"));
                Assert.Equal(8, table.Columns["Code"].MaxLength);
                Assert.Equal(typeof(decimal), table.Columns["Qty"].DataType);
                Assert.True(table.Columns["Qty"].Unique);
                Assert.Equal(new object[] { 1m, 4m }, table.Rows.Cast<DataRow>().Select(r => r["Qty"]));
                Assert.Equal(new object[] { 10, 15 }, table.Rows.Cast<DataRow>().Select(r => r["Row"]));
                Assert.Equal(typeof(int), table.Columns["Row"].DataType);

                var code = new BtColumnProperties("Parts", "Code");
                Assert.True(adapter.GetColumnExtendedProperties(code));
                Assert.True(code.Indexed);
                Assert.Equal(FieldTypeEnum.Text, code.FieldType);
                Assert.Equal("[A-Z]+", code.Validation);
                Assert.Equal(new[] { "AB", "CD" }, code.Values);
                var qty = new BtColumnProperties("Parts", "Qty");
                Assert.True(adapter.GetColumnExtendedProperties(qty));
                Assert.Equal(FieldTypeEnum.Number, qty.FieldType);
                Assert.Equal(FormatOptionEnum.Currency, qty.Format);
                Assert.Equal("AutoNumber", adapter.GetColumnProperty("Parts", "Row", ColumnPropertyName.FieldType));

                Assert.Equal(config, adapter.GetTableGridViewConfig("Parts"));
                // The second grid view config was never set, so it comes back null, unlike the one
                // set above.
                Assert.Null(adapter.GetTableGridViewConfigII("Parts"));
                Assert.Equal(2, adapter.GetTableGridCurrentView("Parts"));
                // A table made by CreateTable has the User usage type.
                Assert.Equal(TableUsageTypes.User, adapter.GetTableUsageType("Parts"));
                // Scratch was removed before Create, so it was never written to the file.
                Assert.False(adapter.ContainsTable("Scratch"));
                Assert.Equal(file, adapter.GetDatabaseFileSystemFileName());
                // A newly written file records the current schema version.
                Assert.Equal(BtDataSet.CurrentSchemaVersion, adapter.GetDatabaseSchemaVersion());
            }
        }

        [Fact]
        public void MoveColumnPlacesTheColumnAtTheNewOrdinal()
        {
            var adapter = new BtDataSetAdapter(new BtDataSet());
            adapter.CreateTable("T");
            foreach (string name in new[] { "A", "B", "C", "D", "E" })
                adapter.CreateColumn(new BtColumnProperties("T", name));
            string Order() => string.Concat(adapter.GetTable("T").Columns.Cast<DataColumn>().Select(c => c.ColumnName));

            // In ABCDE, B is taken out and put back at ordinal 4, the last place, giving ACDEB.
            Assert.True(adapter.MoveColumn("T", "B", 4));    // to the end
            Assert.Equal("ACDEB", Order());
            // From ACDEB, A is taken out (CDEB) and inserted at 1, giving CADEB.
            Assert.True(adapter.MoveColumn("T", "A", 1));
            Assert.Equal("CADEB", Order());
            // A negative ordinal puts the column first.
            Assert.True(adapter.MoveColumn("T", "E", -1));
            Assert.Equal("ECADB", Order());
            // An ordinal past the end puts the column last.
            Assert.True(adapter.MoveColumn("T", "E", 99));
            Assert.Equal("CADBE", Order());
            // Moving C to the ordinal it already holds returns false, as does naming a missing
            // column, and the order stays the same.
            Assert.False(adapter.MoveColumn("T", "C", 0));
            Assert.False(adapter.MoveColumn("T", "Z", 0));
            Assert.Equal("CADBE", Order());
        }

        [Fact]
        public void ATableAddedWithColumnsGetsTheirFieldTypes()
        {
            var adapter = new BtDataSetAdapter(new BtDataSet());
            var readings = new DataTable("Readings");
            readings.Columns.Add("Value", typeof(double));
            // The table is added straight to DataSource, not through CreateTable, yet its double
            // column still gets the Number field type and the Scientific format.
            adapter.DataSource.Tables.Add(readings);

            Assert.Equal("Number", adapter.GetColumnProperty("Readings", "Value", ColumnPropertyName.FieldType));
            Assert.Equal("Scientific", adapter.GetColumnProperty("Readings", "Value", ColumnPropertyName.Format));
        }

        [Fact]
        public void AFailedStoreLeavesTheEditsUnsaved()
        {
            var adapter = new BtDataSetAdapter(new BtDataSet());
            adapter.CreateTable("T");
            // A serializer that was never opened has nothing to write to.
            using (var serializer = DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.PlainXml))
                Assert.False(adapter.Store(serializer));
            // The failed store leaves the modified flag set, so a later save still sees the
            // pending edits.
            Assert.True(adapter.IsDataSourceModified);
        }

        [Fact]
        public void ConvertingAColumnTypeKeepsItsRowsAndPrimaryKey()
        {
            var adapter = new BtDataSetAdapter(new BtDataSet());
            DataTable table = adapter.CreateTable("T");
            adapter.CreateColumn(new BtColumnProperties("T", "Name"));
            adapter.CreateColumn(new BtColumnProperties("T", "Code"));
            // Code becomes the primary key before any rows exist, and the conversion below must
            // carry the key over.
            adapter.SetColumnPrimaryKeyState("T", "Code", true);
            // Every value goes in as text, with Code holding 3, 1 and 2.
            foreach (var row in new[] { new[] { "a", "3" }, new[] { "b", "1" }, new[] { "c", "2" } })
                table.Rows.Add(row);

            // The Integer format turns Code into int in place. The ordinal stays 1, the values
            // become 3, 1 and 2, and Find(1) reaches row b through the kept primary key.
            Assert.True(adapter.ConvertColumnType("T", "Code", FieldTypeEnum.Number, FormatOptionEnum.Integer));
            Assert.Equal(typeof(int), table.Columns["Code"].DataType);
            Assert.Equal(1, table.Columns["Code"].Ordinal);
            Assert.Equal(new object[] { 3, 1, 2 }, table.Rows.Cast<DataRow>().Select(r => r["Code"]));
            Assert.Equal("b", table.Rows.Find(1)["Name"]);
            Assert.True(adapter.GetColumnIsPrimaryKey("T", "Code"));
            Assert.Equal("Number", adapter.GetColumnProperty("T", "Code", ColumnPropertyName.FieldType));

            // Through the field type property; values that do not convert get the type's default.
            Assert.True(adapter.SetColumnFieldTypeProperty("T", "Name", FieldTypeEnum.Number));
            Assert.Equal(typeof(decimal), table.Columns["Name"].DataType);
            // The texts a, b and c become 0m, and all three rows remain.
            Assert.Equal(new object[] { 0m, 0m, 0m }, table.Rows.Cast<DataRow>().Select(r => r["Name"]));
            Assert.Equal(3, table.Rows.Count);

            // Auto numbers follow the row order from the seed by the step.
            adapter.SetColumnAutoIncrementSeed("T", "Name", 10);
            adapter.SetColumnAutoIncrementStep("T", "Name", 5);
            // Over three rows, seed 10 and step 5 give 10, 15 and 20. The converted column is made
            // unique, and Code keeps the primary key.
            Assert.True(adapter.ConvertColumnType("T", "Name", FieldTypeEnum.AutoNumber, FormatOptionEnum.General));
            Assert.Equal(new object[] { 10, 15, 20 }, table.Rows.Cast<DataRow>().Select(r => r["Name"]));
            Assert.True(table.Columns["Name"].Unique);
            Assert.True(adapter.GetColumnIsPrimaryKey("T", "Code"));
        }
    }
}
