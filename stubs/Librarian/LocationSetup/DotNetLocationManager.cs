// Stand-in for the librarian's location setup library: a small working replacement written from
// its callers in this library.
using System;
using System.IO;

namespace Seagull.Librarian.LocationSetup
{
    /// <summary>
    /// Finds the folders a product keeps its files in.
    /// </summary>
    public class DotNetLocationManager
    {
        /// <summary>
        /// Gets the product's folder of the given name under the user's documents.
        /// </summary>
        /// <param name="product">The product name.</param>
        /// <param name="folder">The folder name.</param>
        /// <returns>The full path of the folder.</returns>
        public string GetLocation(string product, string folder)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), product, folder);
        }
    }
}
