using System;

using Seagull.Framework.Extensions;

namespace Seagull.Data.DataBuilder
{
    /// <summary>
    /// Clone is shallow, but every member is a string, so the copies share no state that can be
    /// changed.
    /// </summary>
    [Serializable]
    public class LanguageInfoItem : ICloneable
    {
        public string Name { get; set; }
        public string Family { get; set; }
        public string OriginalFamily { get; set; }
        public string DisplayName { get; set; }

        // Used to determine whether or not this is the root name of a language
        public bool IsGroupHeader { get { return Name == Family; } }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
