/*
 * Keeps one shared list of installed Windows cultures and a recently used subset, both in static
 * fields behind a single instance. The full list is built lazily on the first lookup. Recent
 * entries are references into that list, matched by culture Name. They are saved as
 * comma-separated names through DataBuilderSettingsPersistenceService, and loading re-matches
 * those names, so names not found in the current list drop out. Callers receive clones, so editing
 * a returned item leaves the stored items unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder
{
    public class DataBuilderLanguageService
    {
        private static readonly DataBuilderLanguageService _instance;
        private static List<LanguageInfoItem> _languages;
        /// <summary>
        /// Holds the same instances as _languages, so Contains and Remove compare by reference
        /// after a Name lookup.
        /// </summary>
        private static List<LanguageInfoItem> _recentlyUsed;
        private static Log _logger;

        public static DataBuilderLanguageService Instance
        {
            get { return _instance; }
        }

        static DataBuilderLanguageService()
        {
            _instance = new DataBuilderLanguageService();
            _languages = new List<LanguageInfoItem>();
            _recentlyUsed = new List<LanguageInfoItem>();
            _logger = new Log();
        }

        private DataBuilderLanguageService()
        {
        }

        /// <summary>
        /// Empties memory only; the stored registry value is left alone, and the next lookup
        /// rebuilds the language list.
        /// </summary>
        public void Clear()
        {
            _languages.Clear();
            _recentlyUsed.Clear();
        }

        /// <summary>
        /// Forget any keys in the Registry that we've used in storing
        /// recently used language selection information
        /// </summary>
        public void ClearRecentlyUsedLanguages()
        {
            _recentlyUsed.Clear();
            // Saving an empty list sends a null CSV, which the persistence service deletes rather
            // than stores.
            SaveRecentlyUsedLanguages();
        }

        public string GetLanguageDisplayName(string languageName)
        {
            LanguageInfoItem lii = GetLanguageInfoByName(languageName);

            if (lii == null)
                return null;

            return lii.DisplayName;
        }

        public string GetLanguageName(string displayName)
        {
            LanguageInfoItem lii = GetLanguageInfoByDisplayName(displayName);

            if (lii == null)
                return null;

            return lii.Name;
        }

        public List<LanguageInfoItem> GetLanguages(CultureTypes cultureTypes = CultureTypes.InstalledWin32Cultures)
        {
            // The list is built only when it is empty.
            if (_languages.Count == 0)
                RefreshLanguages(CultureTypes.InstalledWin32Cultures);

            List<LanguageInfoItem> listCopy = new List<LanguageInfoItem>();

            // Populate the list with copies of the LanguageInfoItem objects
            _languages.ForEach(lang =>
            {
                // Each clone is a memberwise copy.
                listCopy.Add(lang.Clone() as LanguageInfoItem);
            });

            return listCopy;
        }

        public void RefreshLanguages(CultureTypes cultureTypes = CultureTypes.InstalledWin32Cultures)
        {
            // Use the Windows Culture Types as our primary source 
            CultureInfo[] cultures = CultureInfo.GetCultures(CultureTypes.InstalledWin32Cultures);
            _languages.Clear();

            // Process into a List so we can perform operations when it's time to bind the result set
            foreach (CultureInfo culture in cultures)
            {
                // The first space-separated word becomes the family, so "English (United States)"
                // gives Family "English".
                string[] nameParts = culture.DisplayName.Split(' ');
                // Skips the invariant culture, whose Name is empty.
                if (string.IsNullOrWhiteSpace(culture.Name))
                    continue;

                if (nameParts == null || nameParts.Length == 0 || string.IsNullOrWhiteSpace(nameParts[0]))
                    continue;

                LanguageInfoItem li = new LanguageInfoItem()
                {
                    DisplayName = culture.DisplayName,
                    Name = culture.Name,
                    Family = nameParts[0],
                    OriginalFamily = nameParts[0]
                };

                _languages.Add(li);
            }

            // Recents are rebuilt after the list because they are matched against the new items by
            // Name; those not stored yet are matched too, so no recent keeps an item of the old list.
            ExtractRecentLanguagesFromCsv(GetRecentLanguagesAsCsv());
            LoadRecentlyUsedLanguages();
        }

        public void AddRecentLanguage(LanguageInfoItem item)
        {
            if (item == null)
                return;

            // The stored instance is added rather than the caller's object. Unknown names and
            // duplicates are ignored, and nothing is persisted until SaveRecentlyUsedLanguages
            // runs.
            LanguageInfoItem li = _languages.FirstOrDefault(i => i.Name == item.Name);
            if (li != null && !_recentlyUsed.Contains(li))
            {
                _recentlyUsed.Add(li);
            }
        }

        public void RemoveRecentLanguage(LanguageInfoItem item, bool persist)
        {
            if (item == null)
                return;

            LanguageInfoItem li = _languages.FirstOrDefault(i => i.Name == item.Name);
            if (li != null && _recentlyUsed.Contains(li))
            {
                _recentlyUsed.Remove(li);

                // Saves only when an item was actually removed.
                if (persist)
                    SaveRecentlyUsedLanguages();
            }
        }

        public List<LanguageInfoItem> GetRecentLanguages()
        {
            if (_recentlyUsed == null)
                return null;

            List<LanguageInfoItem> listCopy = new List<LanguageInfoItem>();

            // Populate the list with copies of the LanguageInfoItem objects
            _recentlyUsed.ForEach(lang =>
            {
                listCopy.Add(lang.Clone() as LanguageInfoItem);
            });

            return listCopy;
        }

        /// <summary>
        /// Load the recently used languages stored in the Registry.
        /// </summary>
        public void LoadRecentlyUsedLanguages()
        {
            try
            {
                // Any exception is swallowed, and a blank stored value leaves the current recents
                // as they are.
                string recents = DataBuilderSettingsPersistenceService.LoadRecentLanguagesFromRegistry();

                if (!string.IsNullOrWhiteSpace(recents))
                    ExtractRecentLanguagesFromCsv(recents);
            }
            catch { }
        }

        public void SaveRecentlyUsedLanguages()
        {
            DataBuilderSettingsPersistenceService.StoreRecentLanguagesToRegistry(GetRecentLanguagesAsCsv());
        }

        private string GetRecentLanguagesAsCsv()
        {
            // An empty list yields null, not "".
            if (_recentlyUsed.Count == 0)
                return null;

            // Recents en-US then fr-FR give "en-US,fr-FR".
            return string.Join(",", _recentlyUsed.Select(lang => lang.Name));
        }

        private bool ExtractRecentLanguagesFromCsv(string recentsCsv)
        {
            if (string.IsNullOrWhiteSpace(recentsCsv))
                return false;

            try
            {
                // Reconstitute into an array of individual keys
                string[] keys = recentsCsv.Split(',');

                if (keys == null || keys.Length == 0)
                    return false;

                // The old recents are cleared only after a non-empty value has been split, and CSV
                // order is kept.
                _recentlyUsed.Clear();

                foreach (string item in keys)
                {
                    LanguageInfoItem li = _languages.FirstOrDefault(x => x.Name == item);

                    // Names with no installed culture are skipped.
                    if (li != null)
                        _recentlyUsed.Add(li);
                }

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private LanguageInfoItem GetLanguageInfoByName(string languageName)
        {
            if (string.IsNullOrWhiteSpace(languageName))
                return null;

            // The list is built on demand, so the lookup works before any explicit refresh.
            if (_languages.Count == 0)
                RefreshLanguages();

            // String == is an exact, case-sensitive match, and the first match wins.
            return _languages.FirstOrDefault(x => x.Name == languageName);
        }

        private LanguageInfoItem GetLanguageInfoByDisplayName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return null;

            if (_languages.Count == 0)
                RefreshLanguages();

            return _languages.FirstOrDefault(x => x.DisplayName == displayName);
        }
    }
}
