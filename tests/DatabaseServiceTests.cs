/*
 * Runs the shared service instance against fresh files. Each test gets its own .btdb path from
 * NewFile, creates a database and libraries through the service, then checks what GetLibraries and
 * DetermineDatabaseState report. The refusal test also shows that a failed create leaves the
 * file's text as it was, and that a read-only file blocks adding a library. All tests use the one
 * service instance, so they rely on distinct file names and never reset it.
 */
using System;
using System.IO;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class DatabaseServiceTests
    {
        // The service knows a connection by its database name (the file name), so each file gets
        // a name of its own.
        internal static string NewFile(string name)
        {
            // Format N gives 32 hex digits with no dashes after the prefix, so "Allergens" becomes
            // "Allergens" plus those digits plus ".btdb", inside a new folder;
            // TranslationLibraryTests uses this too.
            return Path.Combine(TestFolder.Create(), name + Guid.NewGuid().ToString("N") + ".btdb");
        }

        [Fact]
        public void CreatedDatabaseListsItsLibrariesAndIsAnXmlDatabase()
        {
            var service = DataBuilderDatabaseService.Instance;
            string file = NewFile("Allergens");

            // CreateDatabase has to come first, because the service adds libraries only to a file
            // that exists, as the refusal test shows.
            Assert.True(service.CreateDatabase(file));
            Assert.True(service.CreateLibrary(file, "Phrases", TableUsageTypes.TextTranslations));
            Assert.True(service.CreateLibrary(file, "Pictures", TableUsageTypes.Picture));

            // Libraries come back as pairs of name and usage type, in the order they were created,
            // and Assert.Equal compares the two sequences element by element.
            Assert.Equal(new[]
                {
                    Tuple.Create("Phrases", TableUsageTypes.TextTranslations),
                    Tuple.Create("Pictures", TableUsageTypes.Picture)
                }, service.GetLibraries(file));

            // A file made by CreateDatabase counts as an XML database with no error.
            var state = service.DetermineDatabaseState(file);
            Assert.True(state.DoesFileExist);
            Assert.True(state.IsDataBuilderXmlFile);
            Assert.False(state.IsInError);
        }

        [Fact]
        public void ServiceRefusesExistingFilesMissingFilesAndOddLibraryTypes()
        {
            var service = DataBuilderDatabaseService.Instance;
            string file = NewFile("Refusals");

            // The file does not exist yet, so adding a library fails and GetLibraries returns null
            // rather than an empty list.
            Assert.False(service.CreateLibrary(file, "Phrases", TableUsageTypes.TextStrings));
            Assert.Null(service.GetLibraries(file));

            Assert.True(service.CreateDatabase(file));
            // The text is read before the second create so the test can show the refusal did not
            // rewrite the file.
            string created = File.ReadAllText(file);
            Assert.False(service.CreateDatabase(file));
            Assert.Equal(created, File.ReadAllText(file));

            // All and None are refused as library types. Once Phrases exists, a second library of
            // that name is refused even with a different type.
            Assert.False(service.CreateLibrary(file, "Phrases", TableUsageTypes.All));
            Assert.False(service.CreateLibrary(file, "Phrases", TableUsageTypes.None));
            Assert.True(service.CreateLibrary(file, "Phrases", TableUsageTypes.TextStrings));
            Assert.False(service.CreateLibrary(file, "Phrases", TableUsageTypes.Picture));

            // With the file read-only the new library cannot be saved, so CreateLibrary returns
            // false. The attribute is set back before the read, which still lists only Phrases.
            File.SetAttributes(file, FileAttributes.ReadOnly);
            Assert.False(service.CreateLibrary(file, "Pictures", TableUsageTypes.Picture));
            File.SetAttributes(file, FileAttributes.Normal);
            Assert.Equal(new[] { Tuple.Create("Phrases", TableUsageTypes.TextStrings) }, service.GetLibraries(file));
        }

        [Fact]
        public void StateOfAMissingFileIsNoErrorAndAFileThatIsNoDatabaseIsRefused()
        {
            var service = DataBuilderDatabaseService.Instance;
            string file = NewFile("State");

            // A path with no file yields a state object, not an exception.
            var state = service.DetermineDatabaseState(file);
            Assert.False(state.DoesFileExist);
            Assert.False(state.IsInError);

            // Plain text and well-formed XML with a different root are both refused. The refusal
            // is thrown as InvalidFileType rather than reported in the state.
            File.WriteAllText(file, "not a database");
            var error = Assert.Throws<DataBuilderDatabaseException>(() => service.DetermineDatabaseState(file));
            Assert.Equal(DataBuilderDatabaseErrorCode.InvalidFileType, error.ErrorCode);

            File.WriteAllText(file, "<Other/>");
            error = Assert.Throws<DataBuilderDatabaseException>(() => service.DetermineDatabaseState(file));
            Assert.Equal(DataBuilderDatabaseErrorCode.InvalidFileType, error.ErrorCode);
        }
    }
}
