/*
 * Stores and reloads settings through the static DataBuilderSettingsPersistenceService: recent
 * languages under a test key that finally restores, and the TMX import and export folders.
 */
using Seagull.Data.DataBuilder;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class SettingsPersistenceTests
    {
        [Fact]
        public void RecentLanguagesAreStoredAndABlankValueDeletesThem()
        {
            DataBuilderSettingsPersistenceService.RecentLanguagesKey = "RecentLanguagesTest";
            try
            {
                DataBuilderSettingsPersistenceService.StoreRecentLanguagesToRegistry("en-US;fr-FR");
                Assert.Equal("en-US;fr-FR", DataBuilderSettingsPersistenceService.LoadRecentLanguagesFromRegistry());

                // A value that is only whitespace removes the entry instead of storing it, so the
                // load then returns null.
                DataBuilderSettingsPersistenceService.StoreRecentLanguagesToRegistry(" ");
                Assert.Null(DataBuilderSettingsPersistenceService.LoadRecentLanguagesFromRegistry());
            }
            finally
            {
                DataBuilderSettingsPersistenceService.ResetRecentLanguagesKeyToDefault();
            }
        }

        [Fact]
        public void TmxFoldersAreStoredWithATrailingBackslash()
        {
            // A folder without a trailing backslash comes back with one, and one that already ends
            // in a backslash is not doubled. An empty string clears the setting, so the load
            // returns null.
            DataBuilderSettingsPersistenceService.StoreTmxImportDirectoryToRegistry(@"C:\Tmx\In");
            DataBuilderSettingsPersistenceService.StoreTmxExportDirectoryToRegistry(@"C:\Tmx\Out\");

            Assert.Equal(@"C:\Tmx\In\", DataBuilderSettingsPersistenceService.LoadTmxImportDirectoryFromRegistry());
            Assert.Equal(@"C:\Tmx\Out\", DataBuilderSettingsPersistenceService.LoadTmxExportDirectoryFromRegistry());

            DataBuilderSettingsPersistenceService.StoreTmxImportDirectoryToRegistry("");
            Assert.Null(DataBuilderSettingsPersistenceService.LoadTmxImportDirectoryFromRegistry());
        }
    }
}
