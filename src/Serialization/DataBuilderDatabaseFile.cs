/*
 * Tracks, as a set of status flags, how a data-builder database file on disk relates to the
 * database server, and creates, attaches, detaches or drops its database there.
 * DetermineStateNoServer classifies the file from disk alone: new, missing, legacy binary (judged
 * by a version number read at a fixed offset) or XML with a BtDataSet element. DetermineState then
 * asks the server which database names are attached to which files, and raises
 * DataBuilderDatabaseException through ReportStateError when a flag calls for it. PrepareForOutput
 * runs DetermineState before a save and frees older attachments through
 * DataBuilderDatabaseFileConverter. ConnectLegacyFileToServer can fall back to a locked, copied
 * "mapped" file. Each instance keeps its flags in its own DataBuilderDatabaseFileState, while the
 * locked stream is a static field shared by every instance.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using Seagull.Framework.Logging;
using Seagull.Data.DataBuilder.Properties;
using Seagull.Data.DataBuilder.SqlServer;

namespace Seagull.Data.DataBuilder.Serialization
{
    /// <summary>
    /// Apart from Initialized, which the constructor sets, the flags read below mean something only
    /// after DetermineStateNoServer or DetermineState has run.
    /// </summary>
    public class DataBuilderDatabaseFile
    {
        /// <summary>
        /// IsLegacySqlServerFile treats a file as legacy only when the Int16 it reads equals this
        /// value.
        /// </summary>
        const short AcceptedSqlServerVersion = 782;

        static readonly Log _logger = new Log();

        /// <summary>
        /// Static, so one lock is held across all instances: LockAndLoad refuses to lock a second
        /// file while this is non-null, and CloseLockFile disposes and clears it.
        /// </summary>
        static FileStream _lockedFile;

        public DataBuilderDatabaseLocation DatabaseLocation { get; protected set; }

        public string DatabaseName => DatabaseLocation.DatabaseName;

        public string InternalDatabaseName => DatabaseLocation.InternalDatabaseName;
        
        public string FileSystemFileName => DatabaseLocation.FileSystemFileName;

        public DataBuilderDatabaseFileState State { get; private set; }

        /// <summary>
        /// The public setter lets callers set or clear the same clash flag that IsInError and
        /// ReportStateError read.
        /// </summary>
        public bool DatabaseNameInUse
        {
            get => State.IsDatabaseNameUsedElsewhere;
            set => State.IsDatabaseNameUsedElsewhere = value;
        }

        public bool FileExists
        {
            get => State.DoesFileExist;
            private set => State.DoesFileExist = value;
        }

        public bool FileWasMoved
        {
            get => State.WasFileMoved;
            set => State.WasFileMoved = value;
        }
        
        public bool IsConnected
        {
            get => State.IsConnected;
            private set => State.IsConnected = value;
        }

        /// <summary>
        /// True for the Error flag or for either clash flag, so a name clash makes PrepareForOutput
        /// return false even when Error itself is clear.
        /// </summary>
        public bool IsInError => State.IsInError || State.IsDatabaseNameUsedElsewhere || State.IsFileNameUsedElsewhere;
        
        public bool IsLegacy => State.IsLegacyFile;

        public bool IsNew => State.IsNew;

        public bool IsReadOnly => State.IsFileReadOnly;

        public short SqlServerFileVersion { get; private set; }

        public DataBuilderDatabaseFile(DataBuilderDatabaseLocation location)
        {
            DatabaseLocation = location;
            if (DatabaseLocation == null)
            {
                _logger.Assert(false, "Invalid FileName parameter");
            }
            State = new DataBuilderDatabaseFileState();
            // One non-empty name is enough; for example, a location with a file name and an empty
            // database name still counts as initialized. With a null location, both
            // null-conditional reads give null and Initialized stays false, so the later guards
            // refuse the file.
            State.IsInitialized = !String.IsNullOrEmpty(DatabaseLocation?.FileSystemFileName) ||
                                  !String.IsNullOrEmpty(DatabaseLocation?.DatabaseName);
        }

        /// <summary>
        /// Path.GetExtension keeps the leading dot, and the comparison ignores case, so an
        /// upper-case extension on disk still matches the constant.
        /// </summary>
        public static bool IsDataBuilderFile(string filepath)
        {
            return String.Compare(Path.GetExtension(filepath), DataBuilderDatabaseLocation.FileExtension, true) == 0;
        }

        /// <summary>
        /// The guards run in order, and each failure asserts and returns false. A file that is
        /// already connected returns true without calling the server.
        /// </summary>
        public bool ConnectFileToServer()
        {
            if ( DatabaseLocation == null || string.IsNullOrWhiteSpace(FileSystemFileName))
            {
                _logger.Assert(false, "Database File Name NULL");
                return false;
            }
            if (State.IsFileNameUsedElsewhere)
            {
                _logger.Assert(false, "Database is used for another file");
                return false;
            }
            if (State.IsInError)
            {
                _logger.Assert(false, "Database File in Error State");
                return false;
            }
            if (State.IsInitialized == false)
            {
                _logger.Assert(false, "Database File Uninitialized - call SetNameAndFileName()");
                return false;
            }
            if (IsConnected)
            {
                _logger.Info("File: {0} is connected", FileSystemFileName);
                return true; // connected : nothing to do
            }
            var dbService = DataBuilderSerializerFactory.Instance.DatabaseService;
            try
            {
                // Connected is set only when the service reports success; a false result falls
                // through to the final return false.
                if (dbService.CreateDatabase(InternalDatabaseName))
                {
                    State.IsConnected = true;
                    return true;
                }
            }
            catch(Exception ex)
            {
                // A database exception sets Error only when the file is mapped or access was
                // denied, which makes later connect and state calls refuse the file. Other
                // exceptions are asserted. Every exception is rethrown.
                if (ex is DataBuilderDatabaseException dbEx)
                {
                    if (State.IsFileMapped || dbEx.ErrorCode == DataBuilderDatabaseErrorCode.FileAccessDenied)
                    {
                        State.IsInError = true;
                    }
                }
                else
                {
                    _logger.Assert(false, ex.Message);
                }
                throw;
            }
            // Reached when CreateDatabase returns false: the file is not connected.
            return false;
        }

        // isSingular - true means that this is not an array of tests. So the function needs to report the state; arrays are intended to be fast.
        public FileStateDetermination DetermineStateNoServer(bool isNew, bool isSingularTest)
        {
            // Returns Complete when the disk alone settles the file (new, missing, legacy or XML).
            // Returns Incomplete when a non-singular check could not read the file. Returns Failed
            // for a failed guard or content that cannot be used.
            if (DatabaseLocation == null)
            {
                _logger.Assert(false, "Database File Name NULL");
                return FileStateDetermination.Failed;
            }
            if (State.IsInError)
            {
                _logger.Assert(false, "Database File in Error State");
                return FileStateDetermination.Failed;
            }
            if (State.IsInitialized == false)
            {
                _logger.Assert(false, "Database File Uninitialized - call SetNameAndFileName()");
                return FileStateDetermination.Failed;
            }
            // Clear wipes every flag, including clash, mapped and Connected flags from earlier
            // runs, so Initialized must be set again straight after it; only DetermineState's
            // server lookup sets Connected back.
            State.Clear();
            State.IsInitialized = true;
            if (isNew)
            {
                State.IsNew = true;
                if (isSingularTest)
                {
                    TraceReportFileState(OperationType.Unknown);
                }
                return FileStateDetermination.Complete;
            }
            try
            {
                // Existence is checked first, so the two content readers below only open a file
                // that is present.
                FileExists = File.Exists(DatabaseLocation.FileSystemFileName);
                if (FileExists == false)
                {
                    if (isSingularTest)
                    {
                        TraceReportFileState(OperationType.Unknown);
                    }
                    return FileStateDetermination.Complete;
                }
                var fileInfo = new FileInfo(FileSystemFileName);
                State.IsFileReadOnly = fileInfo.IsReadOnly;

                // The binary version check runs before the XML parse. A readable file that matches
                // neither check reaches the Failed return below as not a data-builder file.
                if (IsLegacySqlServerFile())
                {
                    State.IsLegacyFile = true;
                    State.IsDataBuilderFile = true;
                    if (isSingularTest)
                    {
                        TraceReportFileState(OperationType.Unknown);
                    }
                    return FileStateDetermination.Complete;
                }
                if (IsDataBuilderXmlFile())
                {
                    State.IsDataBuilderXmlFile = true;
                    State.IsDataBuilderFile = true;
                    if (isSingularTest)
                    {
                        TraceReportFileState(OperationType.Unknown);
                    }
                    return FileStateDetermination.Complete;
                }
                if (State.IsDataBuilderFile == false)
                {
                    _logger.Info("File: {0} has no .btdb extension", FileSystemFileName);
                    if (isSingularTest)
                    {
                        TraceReportFileState(OperationType.Unknown);
                    }
                    return FileStateDetermination.Failed;
                }
                return FileStateDetermination.Incomplete;  
            }
            catch (UnauthorizedAccessException uaEx)
            {
                // A singular check turns a lock or permission problem into a hard denial. A batch
                // check only raises a warning and returns Incomplete, so DetermineState can still
                // ask the server about the file.
                _logger.Info("Database File: {0} Access Error: {1}", FileSystemFileName, uaEx.Message);
                if (isSingularTest)
                {
                    TraceReportFileState(OperationType.Unknown);
                    State.IsFileAccessDenied = true;
                    return FileStateDetermination.Failed;
                }
                State.HasFileAccessWarning = true;
                return FileStateDetermination.Incomplete;   // another process may have it open
            }
            catch (IOException ioEx)
            {
                _logger.Info("Database File: {0} Access Error: {1}", FileSystemFileName, ioEx.Message);
                if (isSingularTest)
                {
                    TraceReportFileState(OperationType.Unknown);
                    State.IsFileAccessDenied = true;
                    return FileStateDetermination.Failed;
                }
                State.HasFileAccessWarning = true;
                return FileStateDetermination.Incomplete;   // another process may have it open
            }
            catch (XmlException xmlEx)
            {
                // A parse failure falls through, like any other read failure, to set Error and
                // return Failed.
                _logger.Info("Database File: {0} Xml Error: {1}", FileSystemFileName, xmlEx.Message);
                State.IsDataBuilderXmlFile = false;
            }
            catch (Exception ex)
            {
                _logger.Info("Database File: {0} Xml Error: {1}", FileSystemFileName, ex.Message);
            }
            State.IsInError = true;
            return FileStateDetermination.Failed;
        }
        
        /// <summary>
        /// Runs the disk check in batch mode, then consults the server only for legacy files or
        /// files with an access warning. Errors are raised through ReportStateError, and the
        /// finally block traces the state on every exit, including a thrown one.
        /// </summary>
        public void DetermineState(bool isNew, OperationType opType)
        {
            try
            {
                var result = DetermineStateNoServer(isNew, false);
                if (result == FileStateDetermination.Failed)
                {
                    ReportStateError(null);
                    return;
                }
                // A new file with no operation needs no further checks.
                if (isNew && opType == OperationType.Unknown)
                {
                    return;
                }
                if (result == FileStateDetermination.Complete && isNew == false)  // file determination is complete
                {
                    // A missing file is an error only for an Unknown operation. For Save or SaveAs
                    // it passes on, and unless the location is embedded it returns at the next
                    // check.
                    if (FileExists == false && opType == OperationType.Unknown)
                    {
                        State.IsInError = true;
                        ReportStateError(null);
                        return;
                    }
                    if (State.IsLegacyFile == false && State.IsDataBuilderXmlFile == false && DatabaseLocation.IsEmbeddedDatabase == false)
                    {
                        return; // we don't want to go to the server for a unknown file
                    }
                }
                // A file that could not be read is asked of the server too: it may be a legacy
                // file the server holds, and if not, the access warning becomes a denial below.
                if (State.IsLegacyFile == false && State.HasFileAccessWarning == false)
                {
                    return;
                }
                // Each entry pairs a database name (Item1) with the file it is attached to
                // (Item2), as the lookups below use them.
                var serverDbs = DataBuilderSerializerFactory.Instance.DatabaseService.ListConnectedDatabasesAndFiles();
                // With no server databases, a pending access warning becomes a denial and throws.
                // Otherwise the null-safe lookup below finds nothing and the method returns.
                if (serverDbs == null || serverDbs.Count < 1)
                {
                    if (State.HasFileAccessWarning)
                    {
                        State.IsFileAccessDenied = true;
                        State.HasFileAccessWarning = false;
                        ReportStateError(null);
                        return;
                    }
                }
                // The internal database name is matched without regard to case.
                var serverDb = serverDbs?.FirstOrDefault(db => String.Compare(db.Item1, InternalDatabaseName, true) == 0);
                if (serverDb == null)
                {
                    return; // return success - nothing to do
                }
                // The name is attached to this very file, so the file counts as a connected legacy
                // file and the warning is dropped.
                if ( String.Compare(serverDb.Item2, FileSystemFileName, true) == 0)
                {
                    State.HasFileAccessWarning = false;
                    State.IsLegacyFile = true;
                    IsConnected = true;     // nothing to do; return success
                    return;
                }
                // The name is attached to this file's mapped copy, so the file is connected
                // through the mapping.
                if (DatabaseLocation.IsMappedName(serverDb.Item2) && DatabaseLocation.IsMappedVersionOfMe(serverDb.Item2))
                {
                    State.HasFileAccessWarning = false;
                    State.IsLegacyFile = true;
                    State.IsFileMapped = true;
                    IsConnected = true; // nothing to do: return success
                    return;
                }
                // The name is attached to some other file. A pending warning still becomes a
                // denial, but ReportStateError checks the name clash first and reports that
                // instead.
                if (State.HasFileAccessWarning)
                {
                    State.HasFileAccessWarning = false;
                    State.IsFileAccessDenied = true;
                }

                // server 'database name' in use for a different file
                State.IsDatabaseNameUsedElsewhere = true;
                ReportStateError(serverDb.Item2);
            }
            finally
            {
                TraceReportFileState(opType);
            }
        }

        /// <summary>
        /// Besides the flags, this also resets the version read by IsLegacySqlServerFile.
        /// </summary>
        public void Clear()
        {
            State.Clear();
            SqlServerFileVersion = 0;
        }

        /// <summary>
        /// Any existing backup is deleted first because File.Move throws when the destination
        /// exists. Success means the backup exists afterwards; any exception is logged and gives
        /// false.
        /// </summary>
        public bool MoveToBackupFile()
        {
            var backupFile = DatabaseLocation.GetBackupFileName();
            _logger.Info("Backup File: {0}", backupFile);
            try
            {
                if (File.Exists(backupFile))
                {
                    _logger.Info("Backup File Exists, Deleting");
                    File.Delete(backupFile);
                }
                _logger.Info("Moving: {0}  To: {1}", FileSystemFileName, backupFile);
                File.Move(FileSystemFileName, backupFile);
                var success = File.Exists(backupFile);
                _logger.Info("Destination File Exists: {0}", success);
                return success;
            }
            catch(Exception ex)
            {
                _logger.Error(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// The order matters. First this file's state is settled, and an error stops the save.
        /// Then, if the database was renamed, the original file is released from the server. Last,
        /// for SaveAs, an existing target is removed and the state read again.
        /// </summary>
        public bool PrepareForOutput(bool isSaveAs)
        {
            DetermineState(DatabaseLocation.IsNew, isSaveAs ? OperationType.SaveAs : OperationType.Save);
            if (IsInError)
            {
                return false;
            }
            if (DatabaseLocation.DatabaseNameChanged && string.IsNullOrWhiteSpace(DatabaseLocation.OriginalFileSystemFileName) == false)
            {
                // The original is checked as an existing file. Only when it is connected and not
                // in error is it detached (legacy) or dropped, and a failure there returns false;
                // DetermineState may also throw here.
                var originalFile = new DataBuilderDatabaseFile(new DataBuilderDatabaseLocation(DatabaseLocation.OriginalFileSystemFileName, false));
                originalFile.DetermineState(false, OperationType.Save);
                if (originalFile.IsInError == false && originalFile.IsConnected)
                {
                    if (originalFile.IsLegacy)
                    {     // if it's legacy - we might as well detach it. If not, it will not be possible to delete the file.
                        if (DataBuilderDatabaseFileConverter.DetachAndOrBackupFile(originalFile, false) == false)
                        {
                            return false;
                        }
                    }
                    else if (DataBuilderDatabaseFileConverter.DropAndOrBackupFile(originalFile, false) == false)
                    {
                        return false;
                    }
                }
            }
            if (isSaveAs && (FileExists || IsConnected))
            {   // remove previous other file
                if (IsLegacy)
                {
                    if (DataBuilderDatabaseFileConverter.DetachAndOrBackupFile(this, true) == false)
                    {
                        return false;
                    }
                }
                else if (DataBuilderDatabaseFileConverter.DropAndOrBackupFile(this, true) == false)
                {
                    return false;
                }
                DetermineState(DatabaseLocation.IsNew, OperationType.SaveAs);
            }
            return true;
        }

        /// <summary>
        /// Tries at most two passes. Pass 0 attaches the file itself unless the file is already
        /// mapped. Pass 1, or any pass for a mapped file, locks the original and attaches its copy
        /// at MappedFileLocation.
        /// </summary>
        public bool ConnectLegacyFileToServer()
        {
            if (State.IsInError)
            {
                _logger.Assert(false, "Database Mapper in Error State");
                return false;
            }
            if (State.IsInitialized == false)
            {
                _logger.Assert(false, "Database Mapper Uninitialized - call SetNameAndFileName()");
                return false;
            }
            if (string.IsNullOrWhiteSpace(FileSystemFileName))
            {
                _logger.Assert(false, "NULL Database File Name");
                return false;
            }
            if (IsConnected)
            {
                return true; // nothing to do
            }
            // The file must exist on disk unless it is new or already mapped.
            if (!IsNew && (State.IsFileMapped == false && FileExists == false))
            {
                _logger.Assert(false, "File: {0} does not exist", FileSystemFileName);
                return false;
            }
            for (int x = 0; x < 2; ++x)
            {
                // For example, for an unmapped file x=0 tests the real path and x=1 the mapped
                // path. For a mapped file, both passes use the mapped path, and the second
                // LockAndLoad fails because the lock is already held.
                var attachAsMapped = State.IsFileMapped || x > 0;
                var testFile = attachAsMapped
                    ? DatabaseLocation.MappedFileLocation
                    : DatabaseLocation.FileSystemFileName;
                var dbService = DataBuilderSerializerFactory.Instance.DatabaseService;
                try
                {
                    if (attachAsMapped)
                    {
                        // A lock failure ends the loop with IsConnected still false.
                        if (LockAndLoad(DatabaseLocation.FileSystemFileName, DatabaseLocation.MappedFileLocation) == false)
                        {
                            break;
                        }
                    }
                    if (dbService.CreateDatabaseOnFile(InternalDatabaseName, testFile, null, true))
                    {
                        if (attachAsMapped)
                        {
                            State.IsFileMapped = true;
                        }
                        IsConnected = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A database error for a mapped file, or an access denial, sets Error and
                    // rethrows. Any other database exception is swallowed, so the next pass tries
                    // the mapped copy. Other exceptions are asserted and rethrown.
                    if (ex is DataBuilderDatabaseException dbEx)
                    {
                        if (State.IsFileMapped || dbEx.ErrorCode == DataBuilderDatabaseErrorCode.FileAccessDenied)
                        {
                            State.IsInError = true;
                            throw;
                        }
                    }
                    else
                    {
                        _logger.Assert(false, ex.Message);
                        throw;
                    }
                }
            }
            // False when both passes failed or locking stopped the loop.
            return IsConnected;
        }

        /// <summary>
        /// Returns true only when this call detached the database. An uninitialized or unconnected
        /// file, a service that cannot detach, or a failed detach returns false and leaves
        /// Connected as it was.
        /// </summary>
        public bool DetachFromServer()
        {
            if (State.IsInitialized == false)
            {
                return false;
            }
            if (IsConnected == false)
            {
                return false; // nothing to do
            }
            if (DataBuilderDatabaseService.CanDetachDatabase() == false)
            {
                return false;
            }
            if (DataBuilderSerializerFactory.Instance.DatabaseService.DetachDatabase(InternalDatabaseName) == false)
            {
                return false;
            }
            IsConnected = false;
            return true;
        }

        /// <summary>
        /// Same gating as DetachFromServer, but it drops the database, and Connected clears only
        /// after a successful drop.
        /// </summary>
        public bool DropFromServer()
        {
            if (State.IsInitialized == false || IsConnected == false || IsLegacy)  // DetachFromServer for legacy
            {
                return false;
            }
            if (DataBuilderDatabaseService.CanDetachDatabase() == false)
            {
                return false;
            }
            if (DataBuilderSerializerFactory.Instance.DatabaseService.DropDatabase(InternalDatabaseName) == false)
            {
                return false;
            }
            IsConnected = false;
            return true;
        }

        /// <summary>
        /// Non-legacy files return false. A connected legacy file must detach first, and if that
        /// fails the method returns false.
        /// </summary>
        public bool RenameLegacyFileToBackup()
        {
            if (IsLegacy == false)
            {
                return false;
            }
            if (IsConnected)
            {
                if (DetachFromServer() == false)
                {
                    return false;
                }
            }
            return true;
        }

        #region private methods

        /// <summary>
        /// Opens the original with FileShare.None and keeps it in the shared static stream, so no
        /// other handle can open it. If the original holds data, a stale map and its log are
        /// removed, the contents are copied into a newly created mapped file, and the locked stream
        /// is rewound.
        /// </summary>
        bool LockAndLoad(string originalDbFile, string mappedDbFile)
        {
            if (_lockedFile != null)
            {
                _logger.Assert(false, "Original File Locked");
                return false;
            }
            if (string.IsNullOrWhiteSpace(originalDbFile) || string.IsNullOrWhiteSpace(mappedDbFile))
            {
                _logger.Assert(false, "Invalid Parameter");
                return false;
            }
            var orgFileInfo = new FileInfo(originalDbFile);
            // The length is read before File.Open, because OpenOrCreate creates an empty original
            // when none exists. An empty or absent original needs no copy and returns true once
            // locked.
            var orgContainsData = File.Exists(originalDbFile) && orgFileInfo.Length > 0;
            _lockedFile = File.Open(originalDbFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            if (_lockedFile == null)
            {
                _logger.Assert(false, $"Lock file: {originalDbFile} failed");
                return false;
            }
            if (orgContainsData == false)
            {
                return true;
            }
            // CreateNew throws if the mapped file still exists, so this cleanup must come first.
            CleanUpOldMappedFile(mappedDbFile);
            using (var file = File.Open(mappedDbFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                if (file == null)
                {
                    _logger.Assert(false, $"Lock file: {file} failed");
                    return false;
                }
                _lockedFile.CopyTo(file);
                // Rewinds so the next reader of the locked stream starts at byte 0.
                _lockedFile.Seek(0, SeekOrigin.Begin);
                file.Flush();
            }
            return true;
        }

        /// <summary>
        /// Deletes the old map and the log file whose name SqlLocalServer derives from it. Failures
        /// are asserted and rethrown, so they surface through LockAndLoad.
        /// </summary>
        void CleanUpOldMappedFile(string oldMapFile)
        {
            if (string.IsNullOrWhiteSpace(oldMapFile)) return;
            if (File.Exists(oldMapFile))
            {
                try
                {
                    File.Delete(oldMapFile);
                    var logFile = SqlLocalServer.StandardDbLogFileNameFromPath(oldMapFile);
                    if (string.IsNullOrWhiteSpace(logFile) == false && File.Exists(logFile))
                    {
                        File.Delete(logFile);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Assert(false, ex.Message);
                    throw;
                }
            }
        }

        void CloseLockFile()
        {
            if (_lockedFile == null) return;
            _lockedFile.Dispose();
            _lockedFile = null;
        }

        bool IsLegacySqlServerFile()
        {
            // Reset first, so a file no longer than 73828 bytes, which is not read, reports 0 and
            // is not legacy.
            SqlServerFileVersion = 0;
            using (var stream = new FileStream(DatabaseLocation.FileSystemFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new BinaryReader(stream))
            {
                if (stream.Length > 73828)
                {
                    reader.ReadBytes(73828); // skip boot page header
                    SqlServerFileVersion = reader.ReadInt16();
                    stream.Close();
                }
            }
            return SqlServerFileVersion == AcceptedSqlServerVersion;
        }

        /// <summary>
        /// The root element must be among the first three nodes read, whitespace nodes included.
        /// For example, a declaration, newline whitespace, then BtDataSet just fits. DTDs are
        /// ignored, no resolver is used, and malformed XML throws XmlException to the caller.
        /// </summary>
        bool IsDataBuilderXmlFile()
        {
            var setting = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            using (var reader = XmlReader.Create(DatabaseLocation.FileSystemFileName, setting))
            {
                for (int i = 0; i < 3; i++)
                {
                    if(reader.Read() && String.Compare(reader.Name, "BtDataSet", true) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the stored file-name property from the properties table. Returns null for legacy
        /// files, a missing table, no data, no matching row, or a null or DBNull value.
        /// </summary>
        string GetFileNameFromDatabase()
        {
            if (IsLegacy)
            {
                return null;  
            }
            var dbService = DataBuilderSerializerFactory.Instance.DatabaseService;
            if (dbService.TableExists(BtDataSet.BtDatabasePropertiesTableName) == false)
            {
                return null;
            }
            var dbProps = dbService.LoadTableData(BtDataSet.BtDatabasePropertiesTableName);
            if (dbProps == null)
            {
                return null;
            }
            var nameRow = dbProps.Rows.Find(BtDataSet.FileNamePropertyName);
            if (nameRow == null)
            {
                return null;
            }
            var value = nameRow[BtDataSet.ValueColumn];
            if (value != null && value != DBNull.Value)
            {
                return value.ToString();
            }
            return null;
        }

        /// <summary>
        /// Throws for the first matching condition in the order below; the argument names the file
        /// that holds the database name.
        /// </summary>
        void ReportStateError(string inUseFileName)
        {
            // Code stays None when no flag matches, and then nothing is thrown. For example, a
            // plain Error flag on an existing data-builder file returns silently, so
            // DetermineState continues after such a call.
            var code = DataBuilderDatabaseErrorCode.None;
            string message = null;
            if (State.IsDatabaseNameUsedElsewhere)
            {
                code = DataBuilderDatabaseErrorCode.DatabaseNameInUse;
                message = String.Format(Resources.DatabaseNameInUseFormat, DatabaseName);
            }
            else if (State.DoesFileClash || State.IsFileNameUsedElsewhere)
            {
                code = DataBuilderDatabaseErrorCode.FileNameInUse;
                message = Resources.FileNameInUseFormat;
            }
            else if (State.IsFileAccessDenied)
            {
                code = DataBuilderDatabaseErrorCode.FileAccessDenied;
                message = String.Format(Resources.DatabaseErrorFileAccessDeniedFormat, FileSystemFileName);
            }
            else if (State.DoesFileExist == false)
            {
                code = DataBuilderDatabaseErrorCode.DatabaseDoesNotExist;
                message = String.Format(Resources.DatabaseErrorFileNotFound, FileSystemFileName);
            }
            else if (State.IsDataBuilderFile == false)
            {
                code = DataBuilderDatabaseErrorCode.InvalidFileType;
                message = String.Format(Resources.DatabaseErrorNotDataBuilderFile, FileSystemFileName);
            }
            if (code != DataBuilderDatabaseErrorCode.None)
            {
                throw new DataBuilderDatabaseException(message, code)
                {
                    DatabaseName = DatabaseName,
                    FileSystemFileName = FileSystemFileName,
                    InUseFileName = inUseFileName
                };
            }
        }

        /// <summary>
        /// Logs the file (when it has a name), the operation and the flag list from State.ToString.
        /// </summary>
        void TraceReportFileState(OperationType opType)
        {
            if (String.IsNullOrWhiteSpace(FileSystemFileName) == false)
            {
                _logger.Info("File: {0}", FileSystemFileName);
            }
            _logger.Info("Operation: {0}", opType);
            _logger.Info("State: {0}", State.ToString());
        }

        #endregion private methods
    }

    /// <summary>
    /// Every flag is one bit of a single DataBuilderDbFileStatus value. Each bool property reads or
    /// toggles its bit through SetFlag, so Clear resets them all at once.
    /// </summary>
    public class DataBuilderDatabaseFileState
    {
        /// <summary>
        /// Reused by each ToString call, which clears it before appending.
        /// </summary>
        StringBuilder _builder;

        public DataBuilderDbFileStatus StateFlags { get; private set; }

        /// <summary>
        /// True only when no bit at all is set.
        /// </summary>
        public bool IsUnknown => StateFlags == DataBuilderDbFileStatus.Unknown;
        public bool IsInError
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.Error);
            set => SetFlag(DataBuilderDbFileStatus.Error, value);
        }

        public bool IsInitialized
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.Initialized);
            set => SetFlag(DataBuilderDbFileStatus.Initialized, value);
        }

        public bool IsNew
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.New);
            set => SetFlag(DataBuilderDbFileStatus.New, value);
        }

        public bool IsConnected
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.Connected);
            set => SetFlag(DataBuilderDbFileStatus.Connected, value);
        }
        
        public bool IsDataBuilderFile
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileIsDataBuilder);
            set => SetFlag(DataBuilderDbFileStatus.FileIsDataBuilder, value);
        }

        public bool IsDataBuilderXmlFile
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileIsDataBuilderXml);
            set => SetFlag(DataBuilderDbFileStatus.FileIsDataBuilderXml, value);
        }

        public bool IsLegacyFile
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileIsLegacy);
            set => SetFlag(DataBuilderDbFileStatus.FileIsLegacy, value);
        }

        public bool IsDatabaseNameUsedElsewhere
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.DatabaseUsedElsewhere);
            set => SetFlag(DataBuilderDbFileStatus.DatabaseUsedElsewhere, value);
        }

        public bool IsFileNameUsedElsewhere
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileUsedElsewhere);
            set => SetFlag(DataBuilderDbFileStatus.FileUsedElsewhere, value);
        }

        public bool IsFileAccessDenied
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileAccessDenied);
            set => SetFlag(DataBuilderDbFileStatus.FileAccessDenied, value);
        }

        public bool IsFileReadOnly
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileIsReadOnly);
            set => SetFlag(DataBuilderDbFileStatus.FileIsReadOnly, value);
        }

        public bool HasFileAccessWarning
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileAccessWarning);
            set => SetFlag(DataBuilderDbFileStatus.FileAccessWarning, value);
        }
        
        public bool DoesFileExist
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileExists);
            set => SetFlag(DataBuilderDbFileStatus.FileExists, value);
        }

        /// <summary>
        /// True when either clash bit is set.
        /// </summary>
        public bool DoesFileClash => StateFlags.HasFlag(DataBuilderDbFileStatus.DatabaseUsedElsewhere)
                                     || StateFlags.HasFlag(DataBuilderDbFileStatus.FileUsedElsewhere);

        public bool IsFileMapped
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileMapped);
            set => SetFlag(DataBuilderDbFileStatus.FileMapped, value);
        }

        public bool WasFileMoved
        {
            get => StateFlags.HasFlag(DataBuilderDbFileStatus.FileWasMoved);
            set => SetFlag(DataBuilderDbFileStatus.FileWasMoved, value);
        }

        public void Clear()
        {
            StateFlags = DataBuilderDbFileStatus.Unknown;
        }

        /// <summary>
        /// For example, flags Error|New with SetFlag(New, false) leave Error alone, while
        /// SetFlag(New, true) ORs the bit back in.
        /// </summary>
        void SetFlag(DataBuilderDbFileStatus flag, bool on)
        {
            if (on)
            {
                StateFlags |= flag;
            }
            else
            {
                StateFlags &= ~flag;
            }
        }

        /// <summary>
        /// Lists the set flags in a fixed order after four spaces; with no flags set, only the four
        /// spaces are returned. Initialized, read-only, access warning and moved are not listed.
        /// </summary>
        public override string ToString()
        {
            if (_builder == null)
            {
                _builder = new StringBuilder();
            }
            _builder.Clear();
            _builder.Append("    ");
            if (IsInError)
            {
                _builder.Append("In Error; ");
            }
            if (IsDatabaseNameUsedElsewhere)
            {
                _builder.Append("Name Used Elsewhere; ");
            }
            if (IsFileAccessDenied)
            {
                _builder.Append("File Access Denied; ");
            }
            if (IsFileNameUsedElsewhere)
            {
                _builder.Append("File Used Elsewhere; ");
            }
            if (IsNew)
            {
                _builder.Append("New; ");
            }
            if (IsConnected)
            {
                _builder.Append("Connected; ");
            }
            if (DoesFileExist)
            {
                _builder.Append("File Exists; ");
            }
            if (IsFileMapped)
            {
                _builder.Append("File Mapped; ");
            }
            if (IsDataBuilderFile)
            {
                _builder.Append("Is DataBuilder File; ");
            }
            if (IsDataBuilderXmlFile)
            {
                _builder.Append("Is Xml File; ");
            }
            if (IsLegacyFile)
            {
                _builder.Append("Is Legacy File; ");
            }
            return _builder.ToString();
        }

        public override int GetHashCode()
        {
            // The hash follows the listed text, so states that differ only in unlisted flags such
            // as Initialized give the same hash.
            return ToString()?.GetHashCode() ?? base.GetHashCode();
        }
    }
}
