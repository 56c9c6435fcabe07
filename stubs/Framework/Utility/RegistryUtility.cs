// Stand-in for the framework's utility library: a small working replacement written from its
// callers in this library.
using Microsoft.Win32;

namespace Seagull.Framework.Utility
{
    /// <summary>
    /// Opens and writes registry keys below a root key name. A key path that starts with
    /// <c>UserRoot:</c> lies under HKEY_CURRENT_USER, any other under HKEY_LOCAL_MACHINE.
    /// </summary>
    public static class RegistryUtility
    {
        private const string UserRootPrefix = "UserRoot:";

        /// <summary>
        /// Opens a key for reading.
        /// </summary>
        /// <param name="rootKeyName">The root key name, such as Software\Company\Product.</param>
        /// <param name="keyPath">The key path below the root key name.</param>
        /// <returns>The key, or null when it does not exist.</returns>
        public static RegistryKey OpenKeyReadOnly(string rootKeyName, string keyPath)
        {
            return BaseKeyOf(keyPath).OpenSubKey(SubKeyOf(rootKeyName, keyPath), false);
        }

        /// <summary>
        /// Opens a key for writing, creating it when it does not exist.
        /// </summary>
        /// <param name="rootKeyName">The root key name, such as Software\Company\Product.</param>
        /// <param name="keyPath">The key path below the root key name.</param>
        /// <returns>The key.</returns>
        public static RegistryKey CreateKey(string rootKeyName, string keyPath)
        {
            return BaseKeyOf(keyPath).CreateSubKey(SubKeyOf(rootKeyName, keyPath));
        }

        /// <summary>
        /// Reads a string value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valueName">The name of the value.</param>
        /// <param name="defaultValue">The answer when the value does not exist.</param>
        /// <returns>The value as a string, or the default value.</returns>
        public static string GetString(RegistryKey key, string valueName, string defaultValue)
        {
            return key.GetValue(valueName, defaultValue)?.ToString();
        }

        /// <summary>
        /// Writes a string value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="valueName">The name of the value.</param>
        /// <param name="value">The value.</param>
        public static void SaveString(RegistryKey key, string valueName, string value)
        {
            key.SetValue(valueName, value, RegistryValueKind.String);
        }

        private static RegistryKey BaseKeyOf(string keyPath)
        {
            return keyPath.StartsWith(UserRootPrefix) ? Registry.CurrentUser : Registry.LocalMachine;
        }

        private static string SubKeyOf(string rootKeyName, string keyPath)
        {
            string path = keyPath.StartsWith(UserRootPrefix) ? keyPath.Substring(UserRootPrefix.Length) : keyPath;
            return (rootKeyName.TrimEnd('\\') + "\\" + path).TrimEnd('\\');
        }
    }
}
