using System;
using System.Collections.Generic;
using System.Linq;

namespace Seagull.Data.DataBuilder.Service
{
    /// <summary>
    /// Builds the language lists for selection, excluding in-use languages and optionally the
    /// recent ones.
    /// </summary>
    public class GlobalLanguageProvider
    {
        /// <summary>
        /// This System.Collection.Generic.List property will contain all the languages installed. This will act
        /// as the primary source once loaded.
        /// </summary>
        public List<LanguageInfoItem> InstalledLanguages { get; private set; }

        /// <summary>
        /// This System.Collection.Generic.List property will contain all the currently existing languages which are not already in use.
        /// </summary>
        public List<LanguageInfoItem> AvailableLanguages { get; } = new List<LanguageInfoItem>();

        /// <summary>
        /// This System.Collection.Generic.List property will contain the recently used languages.
        /// </summary>
        public List<LanguageInfoItem> RecentlyUsedLanguages { get; } = new List<LanguageInfoItem>();

        /// <summary>
        /// This System.Collection.Generic.List property will contain all the languages being used already.
        /// </summary>
        public List<string> InUseLanguages { get; } = new List<string>();

        /// <summary>
        /// This property will be true on clean-up scenarios, but False at all other times, forcing recently used languages to always appear available.
        /// </summary>
        public bool HideRecentlyUsedLanguages { get; set; }

        /// <summary>
        /// Order matters: the installed list and recents must be loaded before AllowLanguage
        /// filters them, and HideRecentlyUsedLanguages filters against the recents just loaded.
        /// </summary>
        public void Initialize()
        {
            InitInstalledLanguages();      // Establish automatic, persistent List

            DataBuilderLanguageService.Instance.LoadRecentlyUsedLanguages();  // Makes sure it's read from the registry, and not config
            List<LanguageInfoItem> recents = DataBuilderLanguageService.Instance.GetRecentLanguages();  // From properly persisted values
            RecentlyUsedLanguages.Clear();

            foreach (LanguageInfoItem item in recents)
            {
                if (AllowLanguage(item))
                    RecentlyUsedLanguages.Add(item);
            }

            AvailableLanguages.Clear();                 // Make sure these are clean
            foreach (LanguageInfoItem item in InstalledLanguages)
            {
                if (AllowLanguage(item))
                    AvailableLanguages.Add(item);
            }
        }

        /// <summary>
        /// In-use entries are compared to DisplayName in AllowLanguage, not Name.
        /// </summary>
        public void SetInUseLanguages(IEnumerable<string> languages, bool clearList = true)
        {
            if (clearList)
                InUseLanguages.Clear();

            if (languages == null)
                return;

            foreach (string item in languages)
            {
                if (!InUseLanguages.Contains(item))
                    InUseLanguages.Add(item);
            }
        }

        // Public interface to clear the persisted recently used languages
        public void ClearRecentlyUsedLanguages()
        {
            DataBuilderLanguageService.Instance.ClearRecentlyUsedLanguages();
        }

        /// <summary>
        /// The name comparison is case-sensitive and matches only languages already in
        /// RecentlyUsedLanguages.
        /// </summary>
        public void RemoveRecentlyUsedLanguage(string language, bool persist)
        {
            LanguageInfoItem item = RecentlyUsedLanguages.FirstOrDefault(l => l.Name.Equals(language));

            if (item != null)
            {
                RecentlyUsedLanguages.Remove(item);
                DataBuilderLanguageService.Instance.RemoveRecentLanguage(item, persist);
            }
        }

        /// <summary>
        /// This method should be called whenever a new language is added to the picture.
        /// </summary>
        /// <param name="language"></param>
        public void UpdateRecentlyUsedLanguage(LanguageInfoItem language)
        {
            if (language == null)
                return;

            DataBuilderLanguageService.Instance.AddRecentLanguage(language);

            // Currently this always saves the list immediately
            DataBuilderLanguageService.Instance.SaveRecentlyUsedLanguages();
        }

        /// <summary>
        /// Load all of the languages currently installed on the machine. If successful, it will load the
        /// cultures into an Collection.Generic.List for latent use.
        /// </summary>
        protected void InitInstalledLanguages()
        {
            InstalledLanguages = DataBuilderLanguageService.Instance.GetLanguages();
            // Sorting is by display name using the current culture.
            InstalledLanguages.Sort((l, r) => l.DisplayName.CompareTo(r.DisplayName));
        }

        /// <summary>
        /// Returns false for in-use languages, and also for recent ones when
        /// HideRecentlyUsedLanguages is set.
        /// </summary>
        protected virtual bool AllowLanguage(LanguageInfoItem languageItem)
        {
            if (InUseLanguages.Contains(languageItem.DisplayName))
                return false;

            if (!HideRecentlyUsedLanguages)
                return true;

            return RecentlyUsedLanguages.FirstOrDefault(l => l.Name.Equals(languageItem.Name)) == null;
        }
    }
}
