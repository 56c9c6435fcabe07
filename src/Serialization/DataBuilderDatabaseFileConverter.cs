using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder.Serialization
{
    /// <summary>
    /// Detaches, drops and backs up database files, and rewrites legacy files in the plain XML
    /// format.
    /// </summary>
    internal static class DataBuilderDatabaseFileConverter
    {
        private static Log _logger = new Log();

        /// <summary>
        /// Detach the file from SQL Server, moving the database file and log file
        /// to a safe location to prevent accidental overwrites.
        /// </summary>
        public static bool DetachAndOrBackupFile(DataBuilderDatabaseFile dbFile, bool backup = true)
        {
            if (dbFile == null)
            {
                _logger.Assert(false, "Invalid Parameter");
                return false;
            }

            // Files whose state check failed are left untouched.
            if (dbFile.IsInError)
                return false;

            if (backup)
                _logger.Info("Backing up and detaching database file: {0}", dbFile.FileSystemFileName);
            else
                _logger.Info("Detaching database file: {0}", dbFile.FileSystemFileName);

            // The file must be detached before it can be moved, because the server holds the files
            // open while attached.
            if (dbFile.IsConnected)
            {
                if (!dbFile.DetachFromServer())
                {
                    _logger.Assert(false, "Could not detach database: {0} from Server", dbFile.DatabaseName);
                    return false;
                }
            }

            if (backup)
            {
                if (!dbFile.MoveToBackupFile())
                {
                    _logger.Assert(false, "Could not move: {0} to backup file", dbFile.FileSystemFileName);
                    return false;
                }
            }

            _logger.Info("Success");
            return true;
        }

        /// <summary>
        /// Drop the file from SQL Server, moving the database file and log file
        /// to a safe location to prevent accidental overwrites.
        /// </summary>
        public static bool DropAndOrBackupFile(DataBuilderDatabaseFile dbFile, bool backup = true)
        {
            if (dbFile == null)
            {
                _logger.Assert(false, "Invalid Parameter");
                return false;
            }

            // Legacy files are never dropped, since dropping would delete the files that still
            // need converting.
            if (dbFile.IsInError || dbFile.IsLegacy)
                return false;

            if (backup)
                _logger.Info("Backing up and dropping database file: {0}", dbFile.FileSystemFileName);
            else
                _logger.Info("Dropping database file: {0}", dbFile.FileSystemFileName);

            if (dbFile.IsConnected)
            {
                if (!dbFile.DropFromServer())
                {
                    _logger.Assert(false, "Could not detach database: {0} from Server", dbFile.DatabaseName);
                    return false;
                }
            }

            if (backup)
            {
                if (!dbFile.MoveToBackupFile())
                {
                    _logger.Assert(false, "Could not move: {0} to backup file", dbFile.FileSystemFileName);
                    return false;
                }
            }

            _logger.Info("Success");
            return true;
        }

        /// <summary>
        /// Check whether this is a Legacy file. If so, convert it to plain XML.
        /// </summary>
        public static bool ConvertLegacyFileIfNecessary(string fileName)
        {
            // The file's state must be determined before IsInError and IsLegacy can be read.
            DataBuilderDatabaseFile dbFile = new DataBuilderDatabaseFile(new DataBuilderDatabaseLocation(fileName, false));
            dbFile.DetermineState(false, OperationType.Open);

            if (dbFile.IsInError)
            {
                _logger.Info("DetermineState FAILED");
                return false;
            }

            if (!dbFile.IsLegacy)
                return true;  // No conversion needed today

            // If there's no errors we can read in using the legacy method and then
            // detach and save and or backup the existing file.
            using (BtDataSetAdapter adapter = new BtDataSetAdapter(new BtDataSet()))
            {
                using (IDataBuilderDatabaseSerializer serializer =
                    DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.XmlAndSqlServer))
                {
                    bool status = false;

                    // The legacy file is read through the SQL Server serializer; status stays
                    // false if the open fails, so no conversion is attempted.
                    if (serializer.OpenInput(dbFile.DatabaseLocation, true))
                    {
                        _logger.Info("Open: {0} Success", dbFile.FileSystemFileName);
                        status = adapter.Load(serializer);
                    }
                    else

                        _logger.Info("Open: {0} FAILED", dbFile.FileSystemFileName);

                    // The input is closed before conversion, which detaches and moves this same
                    // file.
                    serializer.Close();
                    _logger.Info("Load Status: {0}", status);

                    if (!status)
                        return false;

                    // From here we'll write a new file, detach and backup, move to legacy
                    return ConvertLegacyFile(dbFile.DatabaseLocation, adapter);
                }
            }
        }

        /// <summary>
        /// Save the given adapter in the new format. This will detach the database
        /// if necessary and copy the current database file to a backup location
        /// to prevent accidental overwrites.
        /// </summary>
        public static bool ConvertLegacyFile(DataBuilderDatabaseLocation location, BtDataSetAdapter adapter)
        {
            if (location == null || string.IsNullOrWhiteSpace(location.FileSystemFileName) || adapter == null)
            {
                _logger.Assert(false, "Invalid Parameter");
                return false;
            }

            _logger.Info("Converting Legacy file: {0} to new format", location.FileSystemFileName);
            DataBuilderDatabaseFile dbFile = new DataBuilderDatabaseFile(location);
            // The state is determined for Save so the detach step knows whether the file is
            // connected.
            dbFile.DetermineState(false, OperationType.Save);

            // Backup by Copy-Move operations will only need to be performed if the current state
            // is that of being connected to SQL Server or having write access issues.

            if (!DataBuilderDatabaseFileConverter.DetachAndOrBackupFile(dbFile))
                return false;

            // Serializer is created as a PlainXml serializer which means it won't
            // create supplemental databases as the XmlAndSqlServer version would do.
            using (IDataBuilderDatabaseSerializer serializer =
                DataBuilderSerializerFactory.Instance.CreateSerializer(DataBuilderSerializerType.PlainXml))
            {
                if (serializer.OpenOutput(location, false))
                {
                    bool status = adapter.Store(serializer);
                    _logger.Info("Result of store Legacy file as new format: {0}", status);
                    return status;
                }
            }

            // Reached when the output could not be opened; by then the original has already been
            // moved to backup.
            return false;
        }
    }
}
