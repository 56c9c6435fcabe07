/*
 * Runs one pass over the library's database service from a single folder argument and prints each
 * call's result. It creates a database file, adds a translation library with two phrases and looks
 * one up, then reads the same file's Phrases table through the ADO.NET provider. Next it builds a
 * label format's database in the service's cache, writes a table into it through a model, and
 * takes the cache out as bytes. Finally it switches the document owner, reloads the cache from
 * those bytes, lists its tables and closes the service's connections.
 */
using System;
using System.IO;

using Seagull.Data.DataBuilder;

namespace Seagull.Data.DataBuilder.Example
{
    /// <summary>
    /// Uses the library as the label program does: a database file with a translation library, and a
    /// database kept in a label format's bytes.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exactly one argument, the folder, is taken; any other count prints usage and exits
            // with code 2.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: Seagull.Data.DataBuilder.Example.exe FOLDER");
                return 2;
            }

            DataBuilderDatabaseService service = DataBuilderDatabaseService.Instance;
            // The label program sets its document as the owner of the connections it makes.
            service.DocumentOwnerId = new IntPtr(1);

            // GetFullPath resolves a relative folder against the current directory, and the file
            // name takes the extension that DataBuilderDatabaseLocation defines.
            string file = Path.Combine(Path.GetFullPath(args[0]), "Example" + DataBuilderDatabaseLocation.FileExtension);
            // Deleting first means each run starts without the file a previous run left;
            // File.Delete does nothing when the file is absent but throws when the folder does not
            // exist.
            File.Delete(file);
            Console.WriteLine("CreateDatabase {0}: {1}", file, service.CreateDatabase(file));

            const string library = "Phrases";
            Console.WriteLine("CreateLibrary {0}: {1}", library, service.CreateLibrary(file, library, TableUsageTypes.TextTranslations));
            foreach (Tuple<string, TableUsageTypes> table in service.GetLibraries(file))
            {
                Console.WriteLine("  table {0} ({1})", table.Item1, table.Item2);
            }

            Console.WriteLine("LoadTranslationLibrary: {0}", service.LoadTranslationLibrary(library, file));
            Console.WriteLine("AddPhrase P1: {0}", service.AddPhrase(library, "Allergens", "P1", null, null, null, null));
            Console.WriteLine("AddPhrase P1 es-MX: {0}", service.AddPhrase(library, "Alérgenos", "P1 es", "es-MX", null, null, null));
            // The lookup uses the machine's current culture name, so the text printed here can
            // differ from one machine to another.
            Console.WriteLine("LookupTranslation P1: {0}", service.LookupTranslation(library, "P1", System.Globalization.CultureInfo.CurrentCulture.Name));

            // The same file read through the ADO.NET provider.
            const string select = "SELECT ID, [en-US] FROM Phrases ORDER BY ID";
            using (var connection = new ADOProvider.DataBuilderDbConnection(new ADOProvider.DataBuilderDbConnectionStringBuilder { DataSource = file }.ConnectionString))
            {
                connection.Open();
                System.Data.Common.DbCommand command = connection.CreateCommand();
                command.CommandText = select;
                Console.WriteLine("{0}:", select);
                using (System.Data.Common.DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        Console.WriteLine("  row {0}: {1}", reader.GetValue(0), reader.GetValue(1));
                    }
                }
            }

            // A label format keeps its database as bytes: cache it, change it, and read the bytes back.
            Console.WriteLine("InitializeFormatDatabaseCache: {0}", service.InitializeFormatDatabaseCache(null, BtDataSetStorageVersions.Final));
            Console.WriteLine("PrepareFormatDatabaseCache: {0}", service.PrepareFormatDatabaseCache());
            // The model works on the service's cache data set and is disposed at the end of this
            // block, before the bytes are read from the service.
            using (var model = new DataBuilderDatabaseModel(service.GetEmbeddedDatabaseName(), service.GetCacheForFormat()))
            {
                model.CreatePredefinedTable(model.NextTableName(TableUsageTypes.TextStrings), TableUsageTypes.TextStrings);
                Console.WriteLine("Store through the cache: {0}", model.Store(false));
            }
            byte[] bytes = service.GetDatabaseBytesForFormat(BtDataSetStorageVersions.Final);
            // A null result prints as 0 bytes.
            Console.WriteLine("GetDatabaseBytesForFormat: {0} bytes", bytes?.Length ?? 0);

            service.DocumentOwnerId = new IntPtr(2);
            // The bytes written under the first owner are loaded back here under the second.
            Console.WriteLine("InitializeFormatDatabaseCache from the bytes: {0}", service.InitializeFormatDatabaseCache(bytes, BtDataSetStorageVersions.Final));
            Console.WriteLine("GetCacheStatusForFormat: {0}", service.GetCacheStatusForFormat());
            foreach (System.Data.DataTable table in service.GetCacheForFormat().Tables)
            {
                Console.WriteLine("  table {0}", table.TableName);
            }

            service.CleanupAllConnections(false);
            return 0;
        }
    }
}
