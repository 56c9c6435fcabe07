/*
 * Covers the cases where a .btdb file may be a SQL Server database: spotting the legacy format
 * from raw bytes, the serializer that reads both XML and SQL Server files, SQL text generation and
 * name escaping, and the LocalDB name and path helpers. No server is reachable in these tests, so
 * any step that would contact one is expected to throw DataBuilderDatabaseException with
 * ProviderError. The tests check what is decided before that point.
 */
using System;
using System.Data;
using System.IO;
using Seagull.Data.DataBuilder.Serialization;
using Seagull.Data.DataBuilder.SqlServer;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class SqlServerTests
    {
        // A file long enough for the boot page check, with the given 16-bit version at byte 73828.
        private static string WriteSqlServerFile(string folder, string name, short version)
        {
            // 80000 bytes reaches past 73828 plus the two bytes of the version, and all other
            // bytes stay zero. BitConverter writes the short in machine byte order, so 782 becomes
            // the bytes 14 then 3 on a little-endian machine.
            var bytes = new byte[80000];
            BitConverter.GetBytes(version).CopyTo(bytes, 73828);
            string file = Path.Combine(folder, name);
            File.WriteAllBytes(file, bytes);
            return file;
        }

        [Fact]
        public void ALegacyFileIsSeenAsLegacyThenTheServerLookupEndsInAProviderError()
        {
            // The service recognises the legacy version and then asks the server, so the error is
            // ProviderError and not InvalidFileType.
            string file = WriteSqlServerFile(TestFolder.Create(), "Parts.btdb", 782);

            var error = Assert.Throws<DataBuilderDatabaseException>(
                () => DataBuilderDatabaseService.Instance.DetermineDatabaseState(file));
            Assert.Equal(DataBuilderDatabaseErrorCode.ProviderError, error.ErrorCode);

            // DetermineState on the file object throws too, but the values set before the server
            // call remain: IsLegacy is true, the version is 782 and IsConnected stays false.
            var dbFile = new DataBuilderDatabaseFile(new DataBuilderDatabaseLocation(file));
            Assert.Throws<DataBuilderDatabaseException>(() => dbFile.DetermineState(false, OperationType.Open));
            Assert.True(dbFile.IsLegacy);
            Assert.Equal(782, dbFile.SqlServerFileVersion);
            Assert.False(dbFile.IsConnected);
        }

        [Fact]
        public void AFileThatCannotBeReadIsAskedOfTheServer()
        {
            string file = WriteSqlServerFile(TestFolder.Create(), "Parts.btdb", 782);

            // The test's own handle holds the file with FileShare.None, so the state check cannot
            // read its bytes. The result is ProviderError rather than InvalidFileType, so the
            // check went on to the server.
            using (File.Open(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                var dbFile = new DataBuilderDatabaseFile(new DataBuilderDatabaseLocation(file));
                var error = Assert.Throws<DataBuilderDatabaseException>(() => dbFile.DetermineState(false, OperationType.Open));
                Assert.Equal(DataBuilderDatabaseErrorCode.ProviderError, error.ErrorCode);
            }
        }

        [Fact]
        public void TheSqlServerSerializerReadsAnXmlFileAndFailsOnlyWhenClosingConnectsIt()
        {
            // This is a new XML database, so reading it needs no server.
            string file = Path.Combine(TestFolder.Create(), "Parts.btdb");
            Assert.True(DataBuilderDatabaseService.Instance.CreateDatabase(file));

            IDataBuilderDatabaseSerializer serializer =
                DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.XmlAndSqlServer);
            // OpenInput and Load both succeed on the XML file, which is not legacy. Only Close
            // throws ProviderError, so Close is the step that reaches for the server.
            Assert.True(serializer.OpenInput(new DataBuilderDatabaseLocation(file), false));
            Assert.False(serializer.IsLegacyFormatDatabase);
            Assert.True(serializer.Load(new BtDataSet()));

            var error = Assert.Throws<DataBuilderDatabaseException>(() => serializer.Close());
            Assert.Equal(DataBuilderDatabaseErrorCode.ProviderError, error.ErrorCode);
        }

        [Fact]
        public void StoreLeavesAnAttachedStreamOpenForItsOwner()
        {
            IDataBuilderDatabaseSerializer serializer =
                DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.PlainXml);
            // Store must not dispose an attached stream. Rewinding to zero and loading from the
            // same stream work only if it is still open.
            var stream = new MemoryStream();
            Assert.True(serializer.AttachStream(stream));
            Assert.True(serializer.Store(new BtDataSet(), null));

            stream.Position = 0;
            Assert.True(serializer.Load(new BtDataSet()));
        }

        [Fact]
        public void OnlyVersion782AtTheBootPageMakesAFileLegacy()
        {
            string folder = TestFolder.Create();

            // Version 781 at the same offset is not legacy. The server-free check returns Failed
            // and the full check throws InvalidFileType, so no server is tried.
            var other = new DataBuilderDatabaseFile(new DataBuilderDatabaseLocation(WriteSqlServerFile(folder, "Other.btdb", 781)));
            Assert.Equal(FileStateDetermination.Failed, other.DetermineStateNoServer(false, true));
            Assert.False(other.IsLegacy);
            var error = Assert.Throws<DataBuilderDatabaseException>(() => other.DetermineState(false, OperationType.Open));
            Assert.Equal(DataBuilderDatabaseErrorCode.InvalidFileType, error.ErrorCode);

            // Too short to reach byte 73828: read as XML instead, so no server is asked.
            string xml = Path.Combine(folder, "Small.btdb");
            File.WriteAllText(xml, "<?xml version=\"1.0\"?>\n<BtDataSet />");
            var small = new DataBuilderDatabaseFile(new DataBuilderDatabaseLocation(xml));
            // No exception here, and SqlServerFileVersion stays 0 because the version bytes were
            // never read.
            small.DetermineState(false, OperationType.Open);
            Assert.False(small.IsLegacy);
            Assert.True(small.State.IsDataBuilderXmlFile);
            Assert.Equal(0, small.SqlServerFileVersion);
        }

        [Fact]
        public void CreateTableSqlHasTheKeyTheAutoNumberAndTheDefaults()
        {
            // "Part List" has a space, "Code]" a closing bracket and "O'Neil" a quote, so this one
            // table covers each escaping rule.
            var table = new DataTable("Part List");
            DataColumn id = table.Columns.Add("Id", typeof(int));
            id.AutoIncrement = true;
            id.AutoIncrementSeed = 1;
            id.AutoIncrementStep = 1;
            id.AllowDBNull = false;
            DataColumn name = table.Columns.Add("Name", typeof(string));
            name.MaxLength = 40;
            name.DefaultValue = "O'Neil";
            table.Columns.Add("Active", typeof(bool)).DefaultValue = true;
            table.Columns.Add("Code]", typeof(string)).Unique = true;
            table.PrimaryKey = new[] { id };

            // Names are bracketed, with an inner ] doubled. The space in the table name becomes an
            // underscore in constraint names. MaxLength 40 gives nvarchar(40), while no length
            // gives nvarchar(max). Seed 1 and step 1 give IDENTITY(1,1), and AllowDBNull false
            // gives NOT NULL. A default of true becomes 1, and the quote in O'Neil is doubled. The
            // key column also gets a unique constraint and an index, and the script ends in two
            // semicolons.
            Assert.Equal(
                "CREATE TABLE [Part List] (" +
                "\n\t[Id] int IDENTITY(1,1) NOT NULL," +
                "\n\t[Name] nvarchar(40)," +
                "\n\t[Active] bit," +
                "\n\t[Code]]] nvarchar(max)," +
                "\n\tCONSTRAINT [PK_Part_List] PRIMARY KEY ([Id])" +
                "\n);" +
                "\n\nALTER TABLE [Part List] ADD CONSTRAINT [UK_Part_List_Id] UNIQUE ([Id]);" +
                "\nALTER TABLE [Part List] ADD CONSTRAINT [DF_Part_List_Name] DEFAULT ('O''Neil') FOR [Name];" +
                "\nALTER TABLE [Part List] ADD CONSTRAINT [DF_Part_List_Active] DEFAULT (1) FOR [Active];" +
                "\nALTER TABLE [Part List] ADD CONSTRAINT [UK_Part_List_Code]]] UNIQUE ([Code]]]);" +
                "\n\nCREATE INDEX [IDX_Part_List_Id] ON [Part List] ([Id]);;",
                SqlGenerator.GenerateCreateTableSql(table));

            // A table T whose only column is the key "Code]" still gets an index, with the bracket
            // doubled in the index name as well.
            var coded = new DataTable("T");
            coded.PrimaryKey = new[] { coded.Columns.Add("Code]") };
            Assert.Contains("\nCREATE INDEX [IDX_T_Code]]] ON [T] ([Code]]]);", SqlGenerator.GenerateCreateTableSql(coded));
        }

        [Fact]
        public void NamesAreBracketedOnceAndQuotesAndBracketsEscaped()
        {
            // Both classes bracket a bare name and leave an already bracketed one unchanged.
            // SqlDatabase.SqlNameOf returns null for a blank name.
            Assert.Equal("[Parts]", SqlGenerator.SqlNameOf("Parts"));
            Assert.Equal("[Parts]", SqlGenerator.SqlNameOf("[Parts]"));
            Assert.Equal("[Parts]", SqlDatabase.SqlNameOf("Parts"));
            Assert.Equal("[Parts]", SqlDatabase.SqlNameOf("[Parts]"));
            Assert.Null(SqlDatabase.SqlNameOf(" "));

            // A ] inside a name is doubled, and a ' inside a value is doubled within an N''
            // literal. UnParenthesizeName strips the outer parentheses.
            Assert.Equal("SELECT * FROM [a]]b]", SqlGenerator.GenerateSelectAllSql("a]b"));
            Assert.Equal("sp_rename [Old], [New]]]", SqlGenerator.GenerateRenameTableSql("Old", "New]"));
            Assert.Equal("IF (EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = N'O''Neil')) SELECT 1 ELSE SELECT 0",
                SqlGenerator.GenerateTableExistsSql("O'Neil"));
            Assert.Equal("WHERE [Name] IN ( N'O''Neil',N'Smith' )", SqlGenerator.WhereIn("[Name]", new[] { "O'Neil", "Smith" }));
            Assert.Equal("DEFAULT 0", SqlGenerator.UnParenthesizeName("(DEFAULT 0)"));
        }

        [Fact]
        public void DatabaseNamesAreCheckedBeforeAnyServerCall()
        {
            // ErrorCheck returns true for a usable name. For a blank name or one of 200 characters
            // it throws InvalidDatabaseName without calling any server.
            Assert.True(SqlLocalServer.ErrorCheck("Parts"));
            Assert.True(SqlLocalServer.ErrorCheck("Part List")); // valid once bracketed

            var blank = Assert.Throws<DataBuilderDatabaseException>(() => SqlLocalServer.ErrorCheck(" "));
            Assert.Equal(DataBuilderDatabaseErrorCode.InvalidDatabaseName, blank.ErrorCode);
            var tooLong = Assert.Throws<DataBuilderDatabaseException>(() => SqlLocalServer.ErrorCheck(new string('x', 200)));
            Assert.Equal(DataBuilderDatabaseErrorCode.InvalidDatabaseName, tooLong.ErrorCode);

            // A valid name reaches the server, which LocalDB cannot be here.
            var service = new SqlDatabaseService();
            // A valid name passes ErrorCheck and fails on the server. The service is left without
            // a database name, since the TableExists call below is refused with
            // InvalidDatabaseName.
            var create = Assert.Throws<DataBuilderDatabaseException>(() => service.CreateDatabase("Parts"));
            Assert.Equal(DataBuilderDatabaseErrorCode.ProviderError, create.ErrorCode);

            // Table calls need a database name first.
            var noDatabase = Assert.Throws<DataBuilderDatabaseException>(() => service.TableExists("Table1"));
            Assert.Equal(DataBuilderDatabaseErrorCode.InvalidDatabaseName, noDatabase.ErrorCode);
        }

        [Fact]
        public void NameAndPathAreDecipheredFromWhicheverIsGiven()
        {
            // With both fileName and name null there is nothing to work from, so the method
            // returns false.
            var service = new SqlDatabaseService();
            string folder = Path.Combine(Path.GetTempPath(), "Data");
            string mdf = Path.Combine(folder, "Parts.mdf");

            string fileName = null, name = null;
            Assert.False(service.DecipherDatabaseNamePath(true, ref fileName, ref name, out string path));

            // A full .mdf path given as the name is split: name becomes "Parts" without the
            // extension, fileName takes the full path, and path takes its folder.
            name = mdf;
            Assert.True(service.DecipherDatabaseNamePath(true, ref fileName, ref name, out path));
            Assert.Equal("Parts", name);
            Assert.Equal(mdf, fileName);
            Assert.Equal(folder, path);

            fileName = null;
            name = "Parts";
            // With the first argument true, a bare name gets LocalDbPath as its folder.
            Assert.True(service.DecipherDatabaseNamePath(true, ref fileName, ref name, out path));
            Assert.Equal(SqlDatabaseService.LocalDbPath, path);

            fileName = mdf;
            name = null;
            // With the first argument false and a file name given, the name and folder both come
            // from that file name, with no server call.
            Assert.True(service.DecipherDatabaseNamePath(false, ref fileName, ref name, out path));
            Assert.Equal("Parts", name);
            Assert.Equal(folder, path);

            // An existing database is looked up on the server.
            fileName = null;
            name = "Parts";
            // With the first argument false and only a bare name, the folder cannot be derived
            // locally. The lookup goes to the server and fails with ProviderError.
            var error = Assert.Throws<DataBuilderDatabaseException>(
                () => service.DecipherDatabaseNamePath(false, ref fileName, ref name, out path));
            Assert.Equal(DataBuilderDatabaseErrorCode.ProviderError, error.ErrorCode);
        }

        [Fact]
        public void StandardFileNamesSitBesideTheDatabase()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Data");

            // For "DBldr#Parts" the data file keeps the whole name, but the log file is
            // Parts_log.ldf, and the path-based form gives the same log name. With no folder the
            // data file goes under LocalDbPath, a bare file name yields a null path, and an
            // instance name gets the (LocalDB)\ prefix.
            Assert.Equal(Path.Combine(folder, "DBldr#Parts.mdf"), SqlLocalServer.StandardDbFileName("DBldr#Parts", folder));
            Assert.Equal(Path.Combine(folder, "Parts_log.ldf"), SqlLocalServer.StandardDbLogFileName("DBldr#Parts", folder));
            Assert.Equal(Path.Combine(folder, "Parts_log.ldf"),
                SqlLocalServer.StandardDbLogFileNameFromPath(Path.Combine(folder, "Parts.mdf")));
            Assert.Equal(Path.Combine(SqlLocalServer.LocalDbPath, "Parts.mdf"), SqlLocalServer.StandardDbFileName("Parts"));
            Assert.Null(SqlLocalServer.ExtractDbPathFromFileName("Parts.mdf"));
            Assert.Equal(@"(LocalDB)\Db", SqlLocalServer.LocalInstanceNameOf("Db"));
        }
    }
}
