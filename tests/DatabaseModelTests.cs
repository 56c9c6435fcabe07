/*
 * Checks DataBuilderDatabaseModel over whole database files. A model built with true writes a new
 * file with Create, and one built with false reads it with Load, or reads a single table with
 * LoadTable. UpdateNameAndFileName followed by Store saves the file under another name. Further
 * tests cover NextTableName and FreeTableName, imports and merges, and rows marked for deletion,
 * each by writing a file and reading it back.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class DatabaseModelTests
    {
        [Fact]
        public void DatabaseFileIsCreatedLoadedTableByTableAndSavedAs()
        {
            string folder = TestFolder.Create();
            string file = Path.Combine(folder, "Parts.btdb");
            string copy = Path.Combine(folder, "Copy.btdb");
            string textName, userName;

            using (var model = new DataBuilderDatabaseModel(true, file))
            {
                Assert.True(model.Store(false));   // empty and unmodified: nothing to save
                Assert.False(File.Exists(file));

                // NextTableName only proposes a name, and CreatePredefinedTable then makes the
                // table with that usage type.
                textName = model.NextTableName(TableUsageTypes.TextStrings);
                Assert.True(model.CreatePredefinedTable(textName, TableUsageTypes.TextStrings));
                // Adds Hello under the id greeting; the language arguments are null, yet the text
                // is read back later under en-US.
                Assert.True(BtDataSetAdapter.AddPhrase(model.Adapter.GetTable(textName), "Hello", "greeting", null, null, null, null));
                userName = model.NextTableName(TableUsageTypes.User);
                DataTable parts = model.Adapter.CreateTable(userName);
                model.Adapter.CreateColumn(new BtColumnProperties(userName, "Part"));
                parts.Rows.Add("Bolt");
                parts.Rows.Add("Nut");
                Assert.True(model.Create());
                Assert.False(model.Create());   // never overwrites
            }

            using (var model = new DataBuilderDatabaseModel(false, file))
            {
                Assert.True(model.Load());
                // A writable file loads as neither read-only nor modified.
                Assert.False(model.IsReadOnly);
                Assert.False(model.IsModified);
                // ListTables pairs each table name with its usage type.
                var tables = model.ListTables();
                Assert.Equal(2, tables.Count);
                Assert.Contains(Tuple.Create(textName, TableUsageTypes.TextStrings), tables);
                Assert.Contains(Tuple.Create(userName, TableUsageTypes.User), tables);
                Assert.Equal(new[] { "Bolt", "Nut" },
                    model.Adapter.GetTable(userName).Rows.Cast<DataRow>().Select(r => (string)r["Part"]));
                Assert.Equal(file, model.Adapter.GetDatabaseFileSystemFileName());

                // The model is pointed at the copy, and Store(true) writes it there; the original
                // file stays for the next block.
                Assert.True(model.UpdateNameAndFileName(copy));
                Assert.True(model.Store(true));
            }

            using (var model = new DataBuilderDatabaseModel(false, file))
            {
                // LoadTable reads only the named table, so the user table stays unloaded and the
                // model is not marked modified.
                Assert.True(model.LoadTable(textName));
                Assert.False(model.IsModified);
                DataTable library = model.Adapter.GetTable(textName);
                Assert.Equal("Hello", library.Rows.Find("greeting")["en-US"]);
                Assert.False(model.Adapter.IsTableLoaded(userName));
            }

            File.SetAttributes(copy, FileAttributes.ReadOnly);
            using (var model = new DataBuilderDatabaseModel(false, copy))
            {
                // Because the copy is read-only, the model reports IsReadOnly and refuses
                // clipboard paste, while its tables can still be listed and counted.
                Assert.True(model.Load());
                Assert.True(model.IsReadOnly);
                Assert.False(model.CanPasteTableFromClipboard);
                Assert.Equal(2, model.ListTables().Count);
                Assert.Equal(2, model.Adapter.TableRowCount(userName));
                Assert.Equal(copy, model.Adapter.GetDatabaseFileSystemFileName());
            }
        }

        [Fact]
        public void GeneratedTableNamesSkipNamesInUseAndRemovedTablesFreeTheirNames()
        {
            using (var model = new DataBuilderDatabaseModel(true, Path.Combine(TestFolder.Create(), "Names.btdb")))
            {
                // A table the namer never issued, as an import or paste would add it.
                model.ImportTables(DataSetWith(new DataTable("Tables1")), false);
                // Tables1 already exists, so the namer skips it. Tables2 stays taken once handed
                // out, even without a table, so Tables3 comes next.
                Assert.Equal("Tables2", model.NextTableName(TableUsageTypes.User));
                Assert.Equal("Tables3", model.NextTableName(TableUsageTypes.User));
                // A translation library is named Libraries/Strings1, and picture names keep a
                // counter of their own, starting at Libraries/Pictures1.
                Assert.True(model.CreatePredefinedTable(model.NextTableName(TableUsageTypes.TextTranslations), TableUsageTypes.TextTranslations));
                Assert.Equal(TableUsageTypes.TextTranslations, model.Adapter.GetTableUsageType("Libraries/Strings1"));
                Assert.Equal("Libraries/Pictures1", model.NextTableName(TableUsageTypes.Picture));

                Assert.True(model.CreatePredefinedTable("Libraries/Pictures1", TableUsageTypes.Picture));
                // Creating the same name twice fails, and CreatePredefinedTable refuses a User
                // table.
                Assert.False(model.CreatePredefinedTable("Libraries/Pictures1", TableUsageTypes.Picture));
                Assert.False(model.CreatePredefinedTable("Other", TableUsageTypes.User));

                // Removing the table frees its name, so Libraries/Pictures1 is handed out again.
                Assert.True(model.RemoveTable("Libraries/Pictures1", TableUsageTypes.Picture));
                Assert.False(model.ContainsTable("Libraries/Pictures1"));
                Assert.Equal("Libraries/Pictures1", model.NextTableName(TableUsageTypes.Picture));

                // A name issued under another usage type is freed all the same.
                model.FreeTableName("Tables2", TableUsageTypes.TextStrings);
                // Tables2 is free again, while Tables3 stays taken.
                Assert.Equal("Tables2", model.NextTableName(TableUsageTypes.User));
            }
        }

        [Fact]
        public void ImportedTablesJoinTheDatabaseAndMergedRowsAreStored()
        {
            string file = Path.Combine(TestFolder.Create(), "Import.btdb");
            using (var model = new DataBuilderDatabaseModel(true, file))
            {
                var parts = new DataTable("Parts");
                // The column is named __c0 with the caption Part, and the import renames it to its
                // caption.
                parts.Columns.Add("__c0", typeof(string)).Caption = "Part";
                parts.Rows.Add("Bolt");
                var clash = new DataTable("Parts");
                model.ImportTables(DataSetWith(parts), false);
                model.ImportTables(DataSetWith(clash), false);   // a name clash is skipped
                Assert.Equal("Part", model.Adapter.GetTable("Parts").Columns[0].ColumnName);
                // One row confirms that the clashing import was skipped.
                Assert.Equal(1, model.Adapter.TableRowCount("Parts"));

                // Clone copies the schema without rows. MergeTable adds the Nut row to the table
                // with the same name, and a table with no match returns false.
                DataTable more = model.Adapter.GetTable("Parts").Clone();
                more.Rows.Add("Nut");
                Assert.True(model.MergeTable(more));
                Assert.False(model.MergeTable(new DataTable("Missing")));
                Assert.True(model.Create());
            }

            using (var model = new DataBuilderDatabaseModel(false, file))
            {
                Assert.True(model.Load());
                // Only Parts is stored, as a User table, holding both rows.
                Assert.Equal(new[] { Tuple.Create("Parts", TableUsageTypes.User) }, model.ListTables());
                Assert.Equal(2, model.Adapter.TableRowCount("Parts"));
            }
        }

        [Fact]
        public void RowsMarkedForDeletionCanBeRestoredAndDeletedRowsAreNotStored()
        {
            string file = Path.Combine(TestFolder.Create(), "Rows.btdb");
            using (var model = new DataBuilderDatabaseModel(true, file))
            {
                DataTable parts = model.Adapter.CreateTable("Parts");
                model.Adapter.CreateColumn(new BtColumnProperties("Parts", "Part"));
                foreach (string part in new[] { "Bolt", "Nut", "Washer", "Screw" })
                    parts.Rows.Add(part);

                // The indexes are row positions; true marks them and false unmarks them. Marked
                // rows stay in Rows with the Deleted state until the file is written.
                Assert.True(model.MarkRowsForDeletion("Parts", new[] { 0, 2 }, true));
                Assert.Equal(DataRowState.Deleted, parts.Rows[0].RowState);
                Assert.Equal(DataRowState.Deleted, parts.Rows[2].RowState);
                // Unmarking index 2 restores the Washer values.
                Assert.True(model.MarkRowsForDeletion("Parts", new[] { 2 }, false));
                Assert.Equal("Washer", parts.Rows[2]["Part"]);

                // Marks the row whose Part is Screw, and a value that matches no row also returns
                // true.
                Assert.True(model.MarkDataRowForDeletion("Parts", "Part", "Screw"));
                Assert.True(model.MarkDataRowForDeletion("Parts", "Part", "None"));
                // An unknown table returns false.
                Assert.False(model.MarkRowsForDeletion("Missing", new[] { 0 }, true));
                Assert.True(model.Create());
            }

            using (var model = new DataBuilderDatabaseModel(false, file))
            {
                Assert.True(model.Load());
                // Bolt and Screw were still marked when the file was written, so they are left
                // out.
                Assert.Equal(new[] { "Nut", "Washer" },
                    model.Adapter.GetTable("Parts").Rows.Cast<DataRow>().Select(r => (string)r["Part"]));
            }
        }

        /// <summary>
        /// A DataTable can belong to only one DataSet, so each call needs a table that is not yet
        /// in one.
        /// </summary>
        private static DataSet DataSetWith(DataTable table)
        {
            var dataSet = new DataSet();
            dataSet.Tables.Add(table);
            return dataSet;
        }
    }
}
