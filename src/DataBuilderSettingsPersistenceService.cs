using System;

using Microsoft.Win32;

using Seagull.Framework.Extensions;
using Seagull.Framework.Logging;
using Seagull.Framework.Utility;

namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Used to store various settings that are relevant across the
    /// DataBuilder databases in the Registry.
    /// </summary>
    public static class DataBuilderSettingsPersistenceService
    {
        #region Constants

        /// <summary>
        /// Values are kept under this root, inside a LanguageService subkey with the UserRoot:
        /// prefix.
        /// </summary>
        private const string RootKeyName = "Software\\Seagull\\DataBuilder";
        private const string UserRootPrefix = "UserRoot:";

        private const string LanguageServiceKey = "LanguageService";

        private const string DefaultRecentLanguagesKey = "RecentLanguages";

        private static readonly string _keyPath = UserRootPrefix + LanguageServiceKey + "\\";

        // Variables whose values are stored in the Registry
        private const string TmxImportLocation = "TmxImportDirectory";

        private const string TmxExportLocation = "TmxExportDirectory";

        private static Log _logger = new Log();
        #endregion

        #region Properties

        /// <summary>
        /// Settable so callers can redirect recents to another value name;
        /// ResetRecentLanguagesKeyToDefault restores it.
        /// </summary>
        public static string RecentLanguagesKey { get; set; } = DefaultRecentLanguagesKey;

        #endregion

        #region Methods
        /// <summary>
        /// Read the value from Registry, null if there is no value or an error occurs, indicating
        /// there should be no recently used languages
        /// </summary>
        public static string LoadRecentLanguagesFromRegistry()
        {
            return GetLanguageServicesString(RecentLanguagesKey);
        }

        /// <summary>
        /// Store the value to Registry.
        /// </summary>
        public static void StoreRecentLanguagesToRegistry(string languages)
        {
            StoreLanguageServicesString(RecentLanguagesKey, languages, true);
        }

        /// <summary>
        /// Read the value from Registry, null if there is no value or an error occurs.
        /// </summary>
        public static string LoadTmxImportDirectoryFromRegistry()
        {
            return GetLanguageServicesString(TmxImportLocation);
        }

        /// <summary>
        /// The trailing backslash lets callers append a file name directly, e.g. "C:\Tmx" is stored
        /// as "C:\Tmx\".
        /// </summary>
        public static void StoreTmxImportDirectoryToRegistry(string folderName)
        {
            // Must be terminated with a backslash.
            if (!string.IsNullOrWhiteSpace(folderName) &&
                !folderName.EndsWith("\\"))
            {
                folderName += "\\";
            }

            StoreLanguageServicesString(TmxImportLocation, folderName, true);
        }

        /// <summary>
        /// Read the value from Registry, null if there is no value or an error occurs.
        /// </summary>
        public static string LoadTmxExportDirectoryFromRegistry()
        {
            return GetLanguageServicesString(TmxExportLocation);
        }

        public static void StoreTmxExportDirectoryToRegistry(string folderName)
        {
            // Must be terminated with a backslash.
            if (!string.IsNullOrWhiteSpace(folderName) &&
                !folderName.EndsWith("\\"))
            {
                folderName += "\\";
            }

            StoreLanguageServicesString(TmxExportLocation, folderName, true);
        }

        public static void ResetRecentLanguagesKeyToDefault()
        {
            RecentLanguagesKey = DefaultRecentLanguagesKey;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Read the value from Registry, null if there is no value or an error occurs.
        /// </summary>
        private static string GetLanguageServicesString(string keyName)
        {
            try
            {
                // A missing key gives null rather than an error, and so do exceptions, which are
                // logged.
                using (RegistryKey rk = RegistryUtility.OpenKeyReadOnly(RootKeyName, _keyPath))
                {
                    if (rk != null)
                        return RegistryUtility.GetString(rk, keyName, null);
                }
            }
            catch (Exception ex)
            {
                _logger.Assert(false, ex.FlattenMessage());
            }

            return null;
        }

        /// <summary>
        /// Store the string value to Registry, deleting it when empty if requested.
        /// </summary>
        private static void StoreLanguageServicesString(string keyName, string value, bool deleteIfNull)
        {
            try
            {
                using (RegistryKey rk = RegistryUtility.CreateKey(RootKeyName, _keyPath))
                {
                    if (rk == null)
                        return;

                    // Blank values remove the registry value instead of storing an empty string.
                    // DeleteValue throws if the value is absent; that is caught and logged below.
                    if (deleteIfNull && string.IsNullOrWhiteSpace(value))
                        rk.DeleteValue(keyName);
                    else
                       RegistryUtility.SaveString(rk, keyName, value);
                }
            }
            catch (Exception ex)
            {
                _logger.Assert("Registry access failed: {0}", ex.FlattenMessage());
            }
        }

        #endregion
    }
}
