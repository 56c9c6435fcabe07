/*
 * Checks the language provider and the language service, which keep recently used languages in the
 * registry through DataBuilderSettingsPersistenceService. The first test points the settings at a
 * test-only key and restores the default in finally, so its writes never reach the normal value.
 * The second test checks that unknown or blank names and languages look up to null.
 */
using Seagull.Data.DataBuilder.Service;
using Xunit;

namespace Seagull.Data.DataBuilder.Tests
{
    public class LanguageServiceTests
    {
        [Fact]
        public void ProviderReadsRecentLanguagesFromTheRegistryAndSavesItsOwn()
        {
            // The key is set before the store and before the provider is created, so every read
            // and write in the try block uses the test key.
            DataBuilderSettingsPersistenceService.RecentLanguagesKey = "RecentLanguagesProviderTest";
            try
            {
                DataBuilderSettingsPersistenceService.StoreRecentLanguagesToRegistry("en-US,fr-FR");
                var provider = new GlobalLanguageProvider();
                provider.Initialize();

                // Mono reports no installed Win32 cultures: nothing is offered, and stored recents
                // that are not installed are dropped, while the registry keeps them until a save.
                Assert.Empty(provider.InstalledLanguages);
                Assert.Empty(provider.AvailableLanguages);
                Assert.Empty(provider.RecentlyUsedLanguages);
                Assert.Equal("en-US,fr-FR", DataBuilderSettingsPersistenceService.LoadRecentLanguagesFromRegistry());

                // After this update the service reports no recent languages and the registry value
                // is gone. The stored en-US,fr-FR therefore lasted only until this save.
                provider.UpdateRecentlyUsedLanguage(new LanguageInfoItem { Name = "de-DE", DisplayName = "German (Germany)" });
                Assert.Empty(DataBuilderLanguageService.Instance.GetRecentLanguages());
                Assert.Null(DataBuilderSettingsPersistenceService.LoadRecentLanguagesFromRegistry());
            }
            finally
            {
                DataBuilderSettingsPersistenceService.ResetRecentLanguagesKeyToDefault();
            }
        }

        [Fact]
        public void UnknownOrBlankLanguagesHaveNoNames()
        {
            var service = DataBuilderLanguageService.Instance;
            Assert.Null(service.GetLanguageDisplayName("xx-Unknown"));
            Assert.Null(service.GetLanguageDisplayName(" "));
            Assert.Null(service.GetLanguageName("Unknown Language"));
            Assert.Null(service.GetLanguageName(null));
        }
    }
}
