/*
 * Exercises translation libraries held by the shared service instance. A library is created in a
 * new file and loaded into the service by name; phrases are then added, looked up and checked for
 * through that name. Each test adds a fresh Guid to the library name, because all tests share the
 * one service. The first test also reads the file back with DataBuilderDatabaseModel to confirm
 * AddPhrase wrote to disk. It also checks that clearing the table from GetTranslationLibrary
 * leaves the service's phrases in place.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class TranslationLibraryTests
    {
        /// <summary>
        /// Makes the database and a TextTranslations library inside it; each test loads the library
        /// itself.
        /// </summary>
        private static string NewLibraryFile(string library)
        {
            string file = DatabaseServiceTests.NewFile("Translations");
            Assert.True(DataBuilderDatabaseService.Instance.CreateDatabase(file));
            Assert.True(DataBuilderDatabaseService.Instance.CreateLibrary(file, library, TableUsageTypes.TextTranslations));
            return file;
        }

        [Fact]
        public void PhrasesAddedThroughTheServiceAreStoredAndLookedUp()
        {
            var service = DataBuilderDatabaseService.Instance;
            string library = "Allergens" + Guid.NewGuid().ToString("N");
            string file = NewLibraryFile(library);

            // AddPhrase needs the library loaded first. A null language stores the text under
            // en-US, as the stored row and the P17 lookup show.
            Assert.True(service.LoadTranslationLibrary(library, file));
            Assert.True(service.AddPhrase(library, "Peanuts", "P17", null, "Nuts", new List<string> { "food", "nut" }, "check"));
            Assert.True(service.AddPhrase(library, "Cacahuates", "P18", "es-MX", null, null, null));
            Assert.Equal("Peanuts", service.LookupTranslation(library, "P17", "en-US"));
            Assert.True(service.PhraseExists(library, "P18"));

            // A separate model reads the file, so the phrases were saved and not only kept in
            // memory. Rows.Find works because the phrase id is the table's key. Tags are joined
            // and wrapped in pipes, so food and nut become "|food|nut|".
            using (var model = new DataBuilderDatabaseModel(false, file))
            {
                Assert.True(model.LoadTable(library));
                DataRow stored = model.Adapter.GetTable(library).Rows.Find("P17");
                Assert.Equal("Peanuts", stored["en-US"]);
                Assert.Equal("Nuts", stored["Category"]);
                Assert.Equal("|food|nut|", stored["Tags"]);
                Assert.Equal("check", stored["Comments"]);
                Assert.Equal("Cacahuates", model.Adapter.GetTable(library).Rows.Find("P18")["es-MX"]);
            }

            // Refresh reloads the library from the file, and P18 is still found in es-MX
            // afterwards.
            Assert.True(service.RefreshTranslationLibrary(library));
            Assert.Equal("Cacahuates", service.LookupTranslation(library, "P18", "es-MX"));

            // Clearing the returned table leaves P17 in the service, so the caller gets a table
            // separate from the one used for lookups.
            DataTable copy = service.GetTranslationLibrary(library);
            copy.Rows.Clear();
            Assert.True(service.PhraseExists(library, "P17"));

            // Only the language columns are listed; Mono knows no display names to check here.
            Assert.Equal(new[] { "en-US", "es-MX" }, service.GetLanguages(library).Select(l => l.Item1));
        }

        [Fact]
        public void ALibraryNeverLoadedAnswersNothingAndLoadsOnceItsFileIsMade()
        {
            var service = DataBuilderDatabaseService.Instance;
            string library = "Unloaded" + Guid.NewGuid().ToString("N");
            string file = DatabaseServiceTests.NewFile("Late");

            // Before any load, every call returns null or false rather than throwing.
            Assert.Null(service.LookupTranslation(library, "P17", "en-US"));
            Assert.Null(service.GetTranslationLibrary(library));
            Assert.Null(service.GetLanguages(library));
            Assert.False(service.PhraseExists(library, "P17"));
            Assert.False(service.AddPhrase(library, "Peanuts", "P17", null, null, null, null));
            Assert.False(service.RefreshTranslationLibrary(library));

            // The load fails while the file is missing and succeeds once the database and library
            // exist, so a failed load does not block a later one.
            Assert.False(service.LoadTranslationLibrary(library, file));
            Assert.True(service.CreateDatabase(file));
            Assert.True(service.CreateLibrary(file, library, TableUsageTypes.TextTranslations));
            Assert.True(service.LoadTranslationLibrary(library, file));
        }

        [Fact]
        public void AddPhraseRefusesAnExistingIdAndAReadOnlyFile()
        {
            var service = DataBuilderDatabaseService.Instance;
            string library = "Rules" + Guid.NewGuid().ToString("N");
            string file = NewLibraryFile(library);
            Assert.True(service.LoadTranslationLibrary(library, file));
            Assert.True(service.AddPhrase(library, "Peanuts", "P17", null, null, null, null));

            // A duplicate id makes AddPhrase throw ConstraintException rather than return false,
            // and the first text is kept.
            Assert.Throws<ConstraintException>(() => service.AddPhrase(library, "Walnuts", "P17", null, null, null, null));
            Assert.Equal("Peanuts", service.LookupTranslation(library, "P17", "en-US"));
            // An id that was never added looks up to null.
            Assert.Null(service.LookupTranslation(library, "P99", "en-US"));

            string readOnlyLibrary = "ReadOnly" + Guid.NewGuid().ToString("N");
            string readOnlyFile = NewLibraryFile(readOnlyLibrary);
            // A read-only file still loads, but AddPhrase returns false and the phrase is not kept
            // in memory either.
            File.SetAttributes(readOnlyFile, FileAttributes.ReadOnly);
            Assert.True(service.LoadTranslationLibrary(readOnlyLibrary, readOnlyFile));
            Assert.False(service.AddPhrase(readOnlyLibrary, "Peanuts", "P17", null, null, null, null));
            Assert.False(service.PhraseExists(readOnlyLibrary, "P17"));
        }
    }
}
