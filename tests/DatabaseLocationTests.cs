/*
 * Checks DataBuilderDatabaseLocation. Static helpers add or remove the DBldr# prefix on internal
 * names, and a location turns a path into a database name, an internal name and a file name. A
 * generator hands out default names for new databases and keeps each name taken until it is freed.
 */
using System.IO;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class DatabaseLocationTests
    {
        [Fact]
        public void InternalAndExternalNamesAddAndDropThePrefixOnce()
        {
            // The prefix is added and removed at most once, so repeating either call changes
            // nothing.
            Assert.Equal("DBldr#Parts", DataBuilderDatabaseLocation.InternalNameOf("Parts"));
            Assert.Equal("DBldr#Parts", DataBuilderDatabaseLocation.InternalNameOf("DBldr#Parts"));
            Assert.Equal("Parts", DataBuilderDatabaseLocation.ExternalNameOf("DBldr#Parts"));
            Assert.Equal("Parts", DataBuilderDatabaseLocation.ExternalNameOf("Parts"));
            Assert.True(DataBuilderDatabaseLocation.IsInternalName("DBldr#Parts"));
        }

        [Fact]
        public void APathGivesTheDatabaseNameAndFileName()
        {
            string file = Path.Combine(Path.GetTempPath(), "Parts.btdb");
            var location = new DataBuilderDatabaseLocation(file);

            // The database name is the file name without its extension, and the internal name adds
            // the prefix to it.
            Assert.Equal("Parts", location.DatabaseName);
            Assert.Equal("DBldr#Parts", location.InternalDatabaseName);
            Assert.Equal(file, location.FileSystemFileName);

            // A folder is kept as the path to the file; the name stays as it was.
            Assert.False(location.ParseName(Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar)));
            Assert.Equal("Parts", location.DatabaseName);

            // A mapped file, then a plain name: the location is no longer a mapped one.
            Assert.True(location.ParseName(Path.Combine(location.MappedFileLocation, "Parts_mapped.btdb")));
            Assert.True(location.IsMappedFile);
            Assert.True(location.ParseName("Parts"));
            Assert.False(location.IsMappedFile);
        }

        [Fact]
        public void GeneratedDatabaseNamesAreUniqueUntilFreed()
        {
            // Each new location is flagged IsNew and named from the Database Name stem with a
            // different suffix.
            DataBuilderDatabaseLocation first = DataBuilderDatabaseLocation.CreateNewDatabaseLocation();
            DataBuilderDatabaseLocation second = DataBuilderDatabaseLocation.CreateNewDatabaseLocation();

            Assert.True(first.IsNew);
            Assert.StartsWith("Database Name", first.DatabaseName);
            Assert.NotEqual(first.DatabaseName, second.DatabaseName);

            DataBuilderDatabaseLocation.FreeDatabaseMonikerName(first.DatabaseName);
            // Freeing a name makes it the next name handed out.
            Assert.Equal(first.DatabaseName, DataBuilderDatabaseLocation.CreateNewDatabaseLocation().DatabaseName);

            // A blank name leaves the location as it was, its name still taken.
            Assert.False(second.ParseName(" "));
            // The blank parse returns false and keeps second's name reserved, so the next
            // generated name differs from it.
            Assert.NotEqual(second.DatabaseName, DataBuilderDatabaseLocation.CreateNewDatabaseLocation().DatabaseName);
        }
    }
}
