using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Seagull.Data.DataBuilder.Serialization;
using Seagull.Data.DataBuilder.SqlServer;
using Seagull.Framework.Logging;
using Seagull.Framework.Threading;

namespace Seagull.Data.DataBuilder
{
    public class DataBuilderDatabaseService
    {
        private static readonly string DataBuilderName;
        private static readonly string BarTenderName;
        private static readonly DataBuilderDatabaseService _instance;
        private static readonly Log _logger;
        private string _server;

        public static DataBuilderDatabaseService Instance
        {
            get { return _instance; }
        }

        static DataBuilderDatabaseService()
        {
            DataBuilderName = "databuilder";
            BarTenderName = "bartend";
            _instance = new DataBuilderDatabaseService();
            _logger = new Log();
        }

        private DataBuilderDatabaseService()
        {
                
        }

        private DataBuilderDatabaseLocation _utilityLocation = new DataBuilderDatabaseLocation(null, false);

        private readonly IntPtr _defaultOwnerId = new IntPtr(777);

        private readonly List<ConnectedDbListElement> _connectedDatabases =
            new List<ConnectedDbListElement>();

        private readonly List<EmbeddedDbListElement> _embeddedDatabases =
            new List<EmbeddedDbListElement>();

        private List<TextLibraryElement> _textLibraries =
            new List<TextLibraryElement>();

        /// <summary>
        /// Thread-specific access code to reference the Current Owner ID.
        /// </summary>
        public IntPtr CurrentOwnerId => DocumentOwnerId == IntPtr.Zero ? _defaultOwnerId : DocumentOwnerId;

        /// <summary>
        /// Simulates HWND pFormatDoc->GetHWND() in BarTenderSpecific builds.
        /// </summary>
        public IntPtr DocumentOwnerId { get; set; }
        
        /// <summary>
        /// Server is the interface designation of the database running instance,
        /// for example,
        /// myComputerName\SQLEXPRESS
        ///
        /// If no server specified, the local running instance Express\BarTender
        /// is assumed.
        ///
        /// This value is not used for DataBuilderDevDlg database file
        /// operations. For those files, Server is always assumed to be the
        /// local Express\BarTender instance.
        /// </summary>
        public string Server
        {
            // A null _server falls back to the local server name. Setting Server to null restores
            // that default.
            get { return _server ?? SqlLocalServer.ServerName; }
            set
            {
                _server = value;
            }
        }

        public string RawServerName
        {
            get { return SqlLocalServer.RawServerName; }
        }
        #region external interface
        /// <summary>
        /// CanDetachDatabase
        /// If running multiple instances of DataBuilder or DataBuilderDevDlg,
        /// any individually opened database model object can not detach the
        /// database on unload/dispose because the shared database would be
        /// destroyed while other instances were still connected.
        /// </summary>
        /// <returns></returns>
        public static bool CanDetachDatabase()
        {
            // If another process with this executable's name is running, the database is shared
            // and must not be detached.
            Process currentProcess = Process.GetCurrentProcess();
            var processesByName = Process.GetProcessesByName(currentProcess.ProcessName);
            if (processesByName != null && processesByName.Length > 1)
            {
                return false;
            }

            var processNames =
                Process.GetProcesses().Select(p => p.ProcessName.ToLowerInvariant()).ToList();

            // The name checks use lower case and substring tests, so any process name containing
            // "databuilder" counts as the DataBuilder host.
            if (currentProcess.ProcessName.ToLowerInvariant().Contains(DataBuilderName))
            {
                if (processNames.Contains(BarTenderName))
                {
                    // Running an art module - in BarTender built in DataBuilderDevDlg
                    return false;
                }

                // The Count is taken over all process names, including this one. A result below 2
                // means no other DataBuilder process is running.
                return processNames.Count(n => n.Equals(DataBuilderName, StringComparison.InvariantCultureIgnoreCase)) < 2;
            }

            // In any other host, detaching is allowed only when no DataBuilder process is running
            // and fewer than two processes share this process name.
            return !processNames.Contains(DataBuilderName) &&
                   processNames.Count(
                       n => n.Equals(currentProcess.ProcessName, StringComparison.InvariantCultureIgnoreCase)) < 2;
        }

        /// <summary>
        /// EnsureInstanceExistence
        /// 
        /// This method attempts to create a new local db instance on
        /// the local machine when needed.
        /// </summary>
        /// <param name="serverName"></param>
        /// <returns></returns>
        public LocalDbConnectError EnsureInstanceExistence(string serverName)
        {
            return SqlLocalServer.EnsureInstanceExistence(serverName);
        }

        /// <summary>
        /// SetLocalDBServerName - override SqlLocalDbInfo.RawServerName
        /// </summary>
        /// <param name="serverName"></param>
        public void SetLocalDBServerName(string serverName)
        {
            // Blank names are ignored, so the current RawServerName is kept.
            if (string.IsNullOrWhiteSpace(serverName))
            {
                return;
            }

            SqlLocalServer.RawServerName = serverName;
        }

        /// <summary>
        /// CleanupAllConnections
        /// Intended for use in cleanup on application exit to release any
        /// locks on shared databases.
        /// </summary>
        public void CleanupAllConnections(bool performInBackground)
        {
            DisconnectAllDatabases(false, performInBackground);
        }

        /// <summary>
        /// CleanupDocumentConnections
        /// Intended for use on document exit to release any locks on shared
        /// databases.
        /// </summary>
        public void CleanupDocumentConnections(bool performInBackground)
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("invalid parameter");
                return;
            }

            // DisconnectAllDatabases for the current document
            DisconnectAllDatabases(true, performInBackground);
            // Database connections are dropped before text libraries. The libraries read OwnerId
            // and IsReadOnly through their ConnectionInfo, which they keep holding after the
            // connection leaves _connectedDatabases.
            DisconnectAssociatedTextLibraries();
        }
        #endregion external interface

        #region internal db methods
        /// <summary>
        /// ConnectDatabase - for the CurrentOwnerId
        /// 
        /// This operation connects to an existing BtDataBuilder database or
        /// creates a new database automatically when needed.
        /// </summary>
        /// <returns></returns>
        private bool ConnectDatabase()
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert(false, "Invalid OwnerID");
                return false;
            }

            if (string.IsNullOrWhiteSpace(_utilityLocation.DatabaseName) &&
                string.IsNullOrWhiteSpace(_utilityLocation.FileSystemFileName))
            {
                _logger.Assert(false, "Invalid database name/file name");
                return false;
            }

            DataBuilderDatabaseFile file = null;
            ConnectedDbListElement connectionInfo =
                FindConnectionElement(CurrentOwnerId, _utilityLocation.DatabaseName);
            bool addConnection = (connectionInfo == null);
            if (addConnection)
            {
                // The shared _utilityLocation is copied because ParseName rewrites it on every
                // connect. A connection that kept the reference would change its location with the
                // next ParseName call.
                file = new DataBuilderDatabaseFile(_utilityLocation.Copy());
                connectionInfo = new ConnectedDbListElement(CurrentOwnerId, file);
            }
            else
            {
                file = connectionInfo.DatabaseFile;
            }

            // The file state is checked for a new connection, for one whose file was missing at its
            // last check, or once the element's 20 second RefreshTimer has run out. Within that
            // window a reused connection keeps the read-only flag from its last check, which keeps
            // repeated connects cheap.
            if (addConnection || !file.FileExists || connectionInfo.RefreshTimer.Expired)
            {
                file.DetermineState(false, OperationType.Open);
            }

            if (file.IsInError)
            {
                return false;
            }
            else
            {
                connectionInfo.IsReadOnly = file.IsReadOnly;
            }

            // A connection is recorded only when it is new and its file state check succeeded. A
            // failed first connect leaves nothing in _connectedDatabases, so the next call checks
            // the file again.
            if (addConnection && !file.IsInError)
            {
                _connectedDatabases.Add(connectionInfo);
            }
            
            // This returns whether the file exists, not whether it was connected. A new,
            // error-free element is still added above when FileExists is false.
            return file.FileExists;
        }

        /// <summary>
        /// DisconnectAllDatabases
        /// </summary>
        /// <param name="forCurrentDocument">
        ///     Disconnect the current document
        ///     In the context of SDK/ActiveX, this would be a call to setValue
        /// </param>
        /// <param name="disconnectInBackground"></param>
        private void DisconnectAllDatabases(bool forCurrentDocument, bool disconnectInBackground)
        {
            try
            {
                IEnumerable<ConnectedDbListElement> elements =
                    !forCurrentDocument
                        ? _connectedDatabases
                        : FindConnectionElements(CurrentOwnerId);
                if (elements == null)
                {
                    return;
                }

                // ToList takes a snapshot first. When forCurrentDocument is true, elements is a
                // lazy Where over _connectedDatabases, and removing from that list while
                // enumerating it would throw InvalidOperationException. When forCurrentDocument is
                // false, elements is the list itself, and the same rule applies.
                foreach (ConnectedDbListElement element in
                    elements.ToList())
                {
                    _connectedDatabases.Remove(element);
                }
            }
            catch (DataBuilderDatabaseException ddbEx)
            {
                // Exceptions that are already DataBuilderDatabaseException pass through as they
                // are. Any other exception is logged and wrapped with error code None.
                throw ddbEx;
            }
            catch (Exception ex)
            {
                _logger.Assert(false, ex.Message);
                throw new DataBuilderDatabaseException(ex, DataBuilderDatabaseErrorCode.None);
            }
        }

        private IEnumerable<ConnectedDbListElement> FindConnectionElements(IntPtr ownerId)
        {
            if (_connectedDatabases.Count == 0)
            {
                return null;
            }

            // The query is lazy. Callers that remove elements must copy the result first.
            return _connectedDatabases.Where(e => e.OwnerId == ownerId);
        }

        private ConnectedDbListElement FindConnectionElement(IntPtr ownerId, string databaseName)
        {
            if (_connectedDatabases.Count == 0)
            {
                return null;
            }

            // The name comparison uses string.Equals, which is ordinal and case-sensitive. The
            // same file reached with different casing gives a second connection element.
            return _connectedDatabases.FirstOrDefault(e => e.OwnerId == ownerId &&
                                                           e.DatabaseName.Equals(databaseName));
        }
        #endregion

        #region Format Databases
        private class ConnectedDbListElement
        {
            public IntPtr OwnerId { get; private set; }

            public string DatabaseName
            {
                get { return DatabaseFile?.DatabaseName; }
            }

            public DataBuilderDatabaseFile DatabaseFile { get; private set; }

            public bool IsReadOnly { get; set; }

            /// <summary>
            /// The interval is 20 seconds, and ConnectDatabase checks the file state again only
            /// after it expires.
            /// </summary>
            public CountdownInterval RefreshTimer { get; } = new CountdownInterval(TimeSpan.FromSeconds(20), false);

            public ConnectedDbListElement(IntPtr ownerId, DataBuilderDatabaseFile dbFile)
            {
                OwnerId = ownerId;
                DatabaseFile = dbFile;
            }
        }

        private class EmbeddedDbListElement
        {
            public IntPtr OwnerId { get; private set; }

            public string DbName { get; set; }

            public EmbeddedDbStatus Status { get; set; }

            public BtDataSet DataSetCache { get; set; }

            public BtDataSetAdapter Adapter { get; set; }

            public bool CacheUpdated { get; set; }

            public EmbeddedDbListElement(IntPtr ownerId)
            {
                OwnerId = ownerId;
                DbName = CreateNewDbName();
                Status = EmbeddedDbStatus.New;
            }

            internal static string CreateNewDbName()
            {
                return GuidAsDbName(Guid.NewGuid());
            }

            internal static string GuidAsDbName(Guid aGuid)
            {
                // The name is the location prefix, then "BtDb", then the GUID in "N" format (32
                // hex digits, no hyphens). Each new element therefore gets a distinct name that
                // contains no characters that need quoting.
                return string.Format("{0}BtDb{1}", DataBuilderDatabaseLocation.DatabaseNamePrefix, aGuid.ToString("N"));
            }
        }

        /// <summary>
        /// HasFormatDatabaseData
        /// </summary>
        /// <returns>
        /// False if a call to InitializeFormatDatabaseCache has not yet been
        /// made, indicating the need to call that operation.
        /// </returns>
        public bool HasFormatDatabaseData()
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("invalid parameter");
                return false;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);

            // The >= test relies on the order of EmbeddedDbStatus values, with every status at or
            // after Cached meaning a cache exists. Reordering that enum would change this check
            // and every "< Cached" test below.
            return element != null && element.Status >= EmbeddedDbStatus.Cached &&
                   element.DataSetCache != null && element.DataSetCache.HasData;
        }

        /// <summary>
        /// InitializeFormatDatabaseCache
        /// 
        /// This operation should be called once, in the context of an
        /// OnOpen_AfterImport_ type of PrintEngine file event. If the
        /// operation has already been performed for the current CurrentOwnerId,
        /// it is ignored.
        /// </summary>
        /// <param name="databaseBytes"></param>
        /// <param name="storageVersion"></param>
        /// <returns></returns>
        public bool InitializeFormatDatabaseCache(byte[] databaseBytes, BtDataSetStorageVersions storageVersion)
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("invalid parameter");
                return false;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            if (element != null)
            {
                // This makes the call idempotent per owner. A second call ignores its bytes and
                // reports false only when the first call left the element in Error.
                return element.Status != EmbeddedDbStatus.Error;
            }

            // With null or empty bytes the element stays New with no DataSetCache.
            // PrepareFormatDatabaseCache later gives it an empty BtDataSet.
            element = new EmbeddedDbListElement(CurrentOwnerId);
            if (databaseBytes != null && databaseBytes.Length > 0)
            {
                element.DataSetCache = BtDataSetFormatSerializer.DeserializeBytes(databaseBytes, storageVersion);
                if (element.DataSetCache != null)
                {
                    element.Status = EmbeddedDbStatus.Cached;
                }
                else
                {
                    // The failed element is still added below. Later Initialize and Prepare calls
                    // for this owner then see Error and return false, instead of retrying the
                    // bytes.
                    element.Status = EmbeddedDbStatus.Error;
                }
            }

            _embeddedDatabases.Add(element);

            return element.Status != EmbeddedDbStatus.Error;
        }

        /// <summary>
        /// PrepareFormatDatabaseCache - for CurrentOwnerId
        /// </summary>
        /// <remarks>
        /// Call once following InitializeFormatDatabaseCache. Do this for
        /// any database updates, including those to Controls and Translation
        /// Libraries.
        ///
        /// This operation will use the existing adapter, if available.
        /// </remarks>
        /// <returns></returns>
        public bool PrepareFormatDatabaseCache()
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("Invalid Parameter");
                return false;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);

            if (element == null)
            {
                _logger.Assert($"Element for Format: {CurrentOwnerId} not in cache");
                return false;
            }

            if (element.Status == EmbeddedDbStatus.Error)
            {
                _logger.Assert($"Element for Format: {CurrentOwnerId} in Error State");
                return false;
            }

            // Prepare is refused for Error elements here, while the private overload itself does
            // not check for Error.
            return PrepareFormatDatabaseCache(element);
        }

        /// <summary>
        /// UpdateFormatDatabaseCache
        /// </summary>
        /// <param name="adapter"></param>
        /// <returns></returns>
        public bool UpdateFormatDatabaseCache(BtDataSetAdapter adapter)
        {
            if (CurrentOwnerId == IntPtr.Zero || adapter == null)
            {
                _logger.Assert("invalid parameter");
                return false;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            if (element == null)
            {
                return false;
            }

            // The adapter is stored only for the length of this call. The element keeps the
            // adapter's DataSource as its cache and drops the adapter reference afterwards.
            element.Adapter = adapter;
            element.DataSetCache = adapter.DataSource;
            element.CacheUpdated = true;
            element.Adapter = null;

            return true;
        }

        /// <summary>
        /// GetEmbeddedDatabaseName
        /// </summary>
        /// <returns></returns>
        public string GetEmbeddedDatabaseName()
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("invalid parameter");
                return null;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);

            return element?.DbName;
        }

        /// <summary>
        /// GetCacheForFormat
        /// </summary>
        /// <returns></returns>
        public BtDataSet GetCacheForFormat()
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("invalid parameter");
                return null;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);

            return element?.DataSetCache;
        }

        /// <summary>
        /// GetDatabaseBytesForFormat
        /// </summary>
        /// <param name="storageVersion"></param>
        /// <returns></returns>
        public byte[] GetDatabaseBytesForFormat(BtDataSetStorageVersions storageVersion)
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("invalid parameter");
                return null;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            if (element == null)
            {
                return null;
            }

            BtDataSet aDataSet = null;

            // Only Cached and Connected elements give bytes. New, Error and any other status
            // return null.
            if (element.Status == EmbeddedDbStatus.Cached ||
                element.Status == EmbeddedDbStatus.Connected)
            {
                aDataSet = element.DataSetCache;
            }

            // The updated flag is cleared even when nothing is serialized, for example for a New
            // element. GetCacheUpdatedForFormat then reports false until the next change.
            element.CacheUpdated = false;

            return aDataSet == null ? null : BtDataSetFormatSerializer.SerializeToBytes(aDataSet, storageVersion);
        }

        /// <summary>
        /// GetCacheStatusForFormat
        /// </summary>
        /// <returns></returns>
        public EmbeddedDbStatus GetCacheStatusForFormat()
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("invalid parameter");
                return EmbeddedDbStatus.Error;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            if (element == null)
            {
                return EmbeddedDbStatus.Error;
            }

            return element.Status;
        }

        /// <summary>
        /// GetCacheUpdatedForFormat
        /// </summary>
        /// <returns>
        /// If the cache can be saved in the file - the value returned may
        /// only indicate that the cache has been updated since the last
        /// time GetDatabaseBytesForFormat was called.
        /// </returns>
        public bool GetCacheUpdatedForFormat()
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert("invalid parameter");
                return false;
            }

            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            if (element == null)
            {
                return false;
            }

            return element.CacheUpdated;
        }
        #endregion Format Databases

        #region FormControl access to databases
        // The following operations are available to the current ownerId for
        // controls created for Format controls. These operations require the
        // presence of a cached HostDataSource.

        /// <summary>
        /// InitializeFormControlDatabaseCache
        /// </summary>
        /// <remarks>
        /// Use this method to initialize the table management for the given
        /// control. If the "serialized" string is supplied, that will be used
        /// for storage for the given control. Otherwise, the database will be
        /// initialized as empty.
        /// </remarks>
        /// <param name="controlName"></param>
        /// <param name="controlDataXml"></param>
        public void InitializeFormControlDatabaseCache(string controlName, string controlDataXml)
        {
            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            if (element == null)
            {
                _logger.Assert("Database has not been prepared for use by Controls.");
                return;
            }

            try
            {
                // A New element is given an empty cache first, so controls can be added before any
                // format bytes were loaded.
                if (element.Status < EmbeddedDbStatus.Cached)
                {
                    if (!PrepareFormatDatabaseCache(element))
                    {
                        // PrepareFormatDatabaseCache writes to the Log on error
                        return;
                    }
                }

                using (BtDataSetAdapter adapter = new BtDataSetAdapter(element.DataSetCache))
                {
                    if (adapter.ContainsTable(controlName))
                    {
                        // An existing table for the control is removed before the XML is checked.
                        // Blank XML therefore leaves the control with no table at all, rather than
                        // the old one.
                        adapter.RemoveTable(controlName, true);
                    }

                    if (string.IsNullOrWhiteSpace(controlDataXml))
                    {
                        _logger.Assert("null database XML");
                        return;
                    }

                    // CacheUpdated is set only when the import reports success. A failed import
                    // still leaves the old table removed.
                    if (ImportControlXml(adapter, controlName, controlDataXml))
                    {
                        element.CacheUpdated = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Assert(ex.Message);
                // The exception is logged, then rethrown to the caller.
                throw ex;
            }
        }

        /// <summary>
        /// RemoveControl
        /// </summary>
        /// <remarks>
        /// This call removes the control table from the cached database. With
        /// improved format import, this is very likely unnecessary.
        /// </remarks>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool RemoveControl(string tableName)
        {
            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            bool removed = false;

            if (element == null)
            {
                _logger.Assert("Database has not been prepared for use by Controls.");
                return false;
            }

            // Without a cache there is no table to remove, so the result is false without logging.
            if (element.Status < EmbeddedDbStatus.Cached)
            {
                return false;
            }

            try
            {
                using (BtDataSetAdapter adapter = new BtDataSetAdapter(element.DataSetCache))
                {
                    if (!adapter.ContainsTable(tableName))
                    {
                        return false;
                    }

                    removed = adapter.RemoveTable(tableName, true);
                }
            }
            catch (Exception ex)
            {
                _logger.Assert(ex.Message);
                throw ex;
            }

            return removed;
        }

        /// <summary>
        /// RenameControl
        /// </summary>
        /// <remarks>
        /// This call renames a control table from the cached database. This
        /// is important to do for BarTender because it does not keep the same
        /// name as its Format.
        /// </remarks>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        /// <returns></returns>
        public bool RenameControl(string oldName, string newName)
        {
            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            bool renamed = false;

            if (element == null)
            {
                _logger.Assert("Database has not been prepared for use by Controls.");
                return false;
            }

            if (element.Status < EmbeddedDbStatus.Cached)
            {
                return false;
            }

            try
            {
                using (BtDataSetAdapter adapter = new BtDataSetAdapter(element.DataSetCache))
                {
                    if (!adapter.ContainsTable(oldName))
                    {
                        return false;
                    }

                    // The caller sees false when oldName is absent. Any other failure comes from
                    // RenameTable.
                    renamed = adapter.RenameTable(oldName, newName);
                }
            }
            catch (Exception ex)
            {
                _logger.Assert(ex.Message);
                throw ex;
            }

            return renamed;
        }

        /// <summary>
        /// GetControlDataAsXml
        /// </summary>
        /// <remarks>
        /// This call makes a copy with Namespace removed for BarTender so that
        /// it does not keep the same Namespace as its Format.
        /// </remarks>
        /// <param name="controlName"></param>
        /// <returns></returns>
        public string GetControlDataAsXml(string controlName)
        {
            EmbeddedDbListElement element = FindElement(CurrentOwnerId);
            if (element == null)
            {
                _logger.Assert("Database has not been prepared for use by Controls.");
                return null;
            }

            try
            {
                // A New element has no DataSetCache, so nothing is read from it.
                if (element.Status < EmbeddedDbStatus.Cached)
                {
                    return null;
                }

                using (BtDataSetAdapter adapter = new BtDataSetAdapter(element.DataSetCache))
                {
                    if (adapter.ContainsTable(controlName))
                    {
                        return ControlDataToXml(adapter, controlName, true);
                    }

                    _logger.Assert($"Database does not contain table {controlName}");
                }
            }
            catch (Exception ex)
            {
                _logger.Assert(ex.Message);
                throw ex;
            }

            return null;
        }

        #endregion FormControl access to databases

        #region internal - database access
        private bool PrepareFormatDatabaseCache(EmbeddedDbListElement element)
        {
            // Cached and later statuses already have a DataSetCache, so this never replaces
            // existing data.
            if (element.Status >= EmbeddedDbStatus.Cached)
            {
                return true;
            }

            element.DataSetCache = new BtDataSet();
            element.Status = EmbeddedDbStatus.Cached;

            return true;
        }
        #endregion internal

        #region static Method - Xml/DataSet
        /// <summary>
        /// XmlToDataSet
        /// </summary>
        /// <remarks>
        /// This method is to convert string to dataSet
        /// </remarks>
        /// <param name="databaseXml">containing the database contents in xml format</param>
        /// <returns>DataSet object</returns>
        public static DataSet XmlToDataSet(string databaseXml)
        {
            if (string.IsNullOrWhiteSpace(databaseXml))
            {
                // Blank input gives null rather than an empty DataSet. Callers that index
                // Tables[0] must have already rejected blank XML.
                return null;
            }

            DataSet ds = null;

            try
            {
                ds = new DataSet();
                using (var srdr = new StringReader(databaseXml))
                using (var xmlReader = XmlReader.Create(srdr,
                           new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    ds.ReadXml(xmlReader);
                }
            }
            catch (Exception ex)
            {
                _logger.Assert(ex.Message);
                throw ex;
            }

            return ds;
        }

        /// <summary>
        /// DataSetToXml
        /// 
        /// This operation converts given DataSet to string containing the same data
        /// </summary>
        /// <param name="aDataSet">DataSet object containing the source data</param>
        /// <returns>String containing data from DataSet</returns>
        public static string DataSetToXml(DataSet aDataSet)
        {
            if (aDataSet == null)
            {
                _logger.Assert("null DataSet");
                return null;
            }
            try
            {
                using (StringWriter stringWriter = new StringWriter())
                {
                    // WriteSchema puts the schema inline, so that XmlToDataSet can rebuild the
                    // column types and not just string columns.
                    aDataSet.WriteXml(stringWriter, XmlWriteMode.WriteSchema);
                    return stringWriter.ToString();
                }
            }
            catch (Exception ex)
            {
                _logger.Assert(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// ImportControlXml
        /// </summary>
        /// <param name="adapter"></param>
        /// <param name="controlName"></param>
        /// <param name="controlDataXml"></param>
        /// <returns></returns>
        private static bool ImportControlXml(BtDataSetAdapter adapter, string controlName, string controlDataXml)
        {
            if (adapter == null || string.IsNullOrWhiteSpace(controlName) || string.IsNullOrWhiteSpace(controlDataXml))
            {
                _logger.Assert("invalid parameter"); 
                return false;
            }

            DataSet ds = XmlToDataSet(controlDataXml);
            // Tables[0] is renamed to the control name, so the XML may carry any table name. Only
            // the first table gets that name, and adapter.ImportDataSet receives the whole
            // DataSet.
            if (ds.Tables[0].TableName != controlName)
            {
                ds.Tables[0].TableName = controlName;
            }

            return adapter.ImportDataSet(ds, true);
        }

        /// <summary>
        /// ControlDataToXml
        ///
        /// For BarTender - ComInterop.cs - SetDataSourceXML, if input data
        /// source has a NameSpace set, BarTender ignores the data source
        /// (because BarTender doesn't use a namespace). Intentionally to
        /// prevent BarTender from acting on a namespaced dataSource when an
        /// un-namespaced source is needed, the namespace is removed here if
        /// the controls are not being used within the Format Designer.
        /// 
        /// If used in the context of a Format, Designer will upgrade the
        /// Import data source settings for the namespace - to match the
        /// current Format's namespace.
        /// </summary>
        /// <param name="adapter"></param>
        /// <param name="controlName"></param>
        /// <param name="removeNamespace"></param>
        /// <returns></returns>
        private static string ControlDataToXml(BtDataSetAdapter adapter, string controlName, bool removeNamespace = false)
        {
            DataSet ds = new DataSet("NewDataSet");
            // The table is copied because a DataTable can belong to only one DataSet. Adding the
            // cached table itself would throw, and clearing namespaces on it would change the
            // cache.
            ds.Tables.Add(adapter.GetTable(controlName).Copy());

            if (removeNamespace)
            {
                // Namespaces are cleared on the DataSet, each table and each column. A namespace
                // left at any of these levels would still be written into the XML.
                ds.Namespace = string.Empty;
                foreach (DataTable dt in ds.Tables)
                {
                    dt.Namespace = string.Empty;
                    foreach (DataColumn col in dt.Columns)
                    {
                        col.Namespace = string.Empty;
                    }
                }
            }

            return DataSetToXml(ds);
        }

        #endregion

        private EmbeddedDbListElement FindElement(IntPtr ownerId)
        {
            // Each owner has at most one embedded element, because InitializeFormatDatabaseCache
            // adds one only when none is found.
            return _embeddedDatabases.FirstOrDefault(x => x.OwnerId == ownerId);
        }

        private EmbeddedDbListElement FindElementForDatabase(string databaseName)
        {
            return _embeddedDatabases.FirstOrDefault(x => x.DbName.Equals(databaseName));
        }

        public void TestTextLibrary()
        {
            string file = @"\\fileserver.example\home\jdoe\Documents\BarTender\Data Builder\Databases\Allergens.btdb";
            string library = "Allergens";
            string key = "P17";
            string lang = "es-MX";

            // The calls follow the required order: list the tables, load the library, then look up
            // and list languages. A lookup on a library that was never loaded returns null.
            GetLibraries(file);
            if (LoadTranslationLibrary(library, file))
            {
                LookupTranslation(library, key, lang);
                GetLanguages(library);
            }
        }

        /// <summary>
        /// CreateDatabase - within the given databaseFileName
        ///
        /// (BTW: Embedded Databases cannot be created)
        /// </summary>
        /// <returns></returns>
        public bool CreateDatabase(string databaseFileName)
        {
            // Don't overwrite existing databases
            if (File.Exists(databaseFileName))
            {
                return false;
            }

            using (DataBuilderDatabaseModel model = new DataBuilderDatabaseModel(true, databaseFileName))
            {
                return model.Create();
            }
        }

        /// <summary>
        /// CreateLibrary - within the given databaseFileName
        /// </summary>
        /// <param name="databaseFileName"></param>
        /// <param name="libraryName"></param>
        /// <param name="libraryType"></param>
        /// <returns></returns>
        public bool CreateLibrary(string databaseFileName, string libraryName, TableUsageTypes libraryType)
        {
            // All and None are not single table kinds, so no predefined table can be created for
            // them.
            if (libraryType == TableUsageTypes.All || libraryType == TableUsageTypes.None)
            {
                return false;
            }

            if (!File.Exists(databaseFileName))
            {
                return false;
            }

            using (DataBuilderDatabaseModel model = new DataBuilderDatabaseModel(false, databaseFileName))
            {
                // Read-only files are refused before any table is created, so Store is never
                // attempted on them.
                if (!model.Load() || model.IsReadOnly)
                {
                    return false;
                }

                if (model.CreatePredefinedTable(libraryName, libraryType))
                {
                    return model.Store(false);
                }
            }

            return false;
        }

        /// <summary>
        /// LoadTranslationLibrary
        /// </summary>
        /// <param name="databaseFileName"></param>
        /// <param name="libraryName"></param>
        /// <returns></returns>
        public bool LoadTranslationLibrary(string libraryName, string databaseFileName)
        {
            if (string.IsNullOrWhiteSpace(libraryName) ||
                string.IsNullOrWhiteSpace(databaseFileName))
            {
                _logger.Assert(false, "Invalid Parameter");
                return false;
            }

            // ConnectTextLibrary returns an existing element for this name without reloading it.
            // Table is therefore already filled when the library was loaded before.
            TextLibraryElement element = ConnectTextLibrary(libraryName, databaseFileName, true);
            if (element == null)
            {
                return false;
            }

            if (element.Table != null)
            {
                return true;
            }

            return LoadLibraryData(element);
        }

        /// <summary>
        /// LookupTranslation within the given databaseFileName, for the
        /// specified libraryName, the given ID and languageId.
        /// </summary>
        /// <param name="libraryName"></param>
        /// <param name="id"></param>
        /// <param name="languageId"></param>
        /// <returns></returns>
        public string LookupTranslation(string libraryName, string id, string languageId)
        {
            if (string.IsNullOrWhiteSpace(libraryName) ||
                string.IsNullOrWhiteSpace(id) ||
                string.IsNullOrWhiteSpace(languageId))
            {
                _logger.Assert(false, "Invalid Parameter");
                return null;
            }

            TextLibraryElement element = FindTextLibraryElement(libraryName);
            if (element == null ||
                element.Table == null ||
                element.Table.Rows.Count == 0)
            {
                return null;
            }

            // The languageId is used as a column name, and the ID comparison is ordinal and
            // case-sensitive. Only the first matching row is used. The result is null when no row
            // has the ID or the cell holds DBNull.
            return element.Table.AsEnumerable()
                .Where(rows => rows.Field<string>("ID") == id)
                .Select(rows => rows.Field<string>(languageId)).FirstOrDefault();
        }

        /// <summary>
        /// GetTranslationLibrary
        /// </summary>
        /// <param name="libraryName"></param>
        /// <returns></returns>
        public DataTable GetTranslationLibrary(string libraryName)
        {
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                _logger.Assert(false, "Invalid Parameter");
                return null;
            }

            TextLibraryElement element = FindTextLibraryElement(libraryName);
            if (element == null)
            {
                return null;
            }

            if (element.Table != null)
            {
                // A copy is returned so that callers cannot change the cached table that AddPhrase
                // later stores back to the file.
                return element.Table.Copy();
            }

            return null;
        }

        /// <summary>
        /// AddPhrase to the given databaseFileName, for the
        /// specified libraryName, the given phrase, ID, language string and
        /// list of tags.
        /// </summary>
        /// <param name="libraryName"></param>
        /// <param name="phrase"></param>
        /// <param name="id"></param>
        /// <param name="language"></param>
        /// <param name="category"></param>
        /// <param name="tags"></param>
        /// <param name="comments"></param>
        /// <returns></returns>
        public bool AddPhrase(string libraryName,
            string phrase,
            string id,
            string language,
            string category,
            List<string> tags,
            string comments)
        {
            if (string.IsNullOrWhiteSpace(libraryName) ||
                string.IsNullOrWhiteSpace(phrase) ||
                string.IsNullOrWhiteSpace(id))
            {
                _logger.Assert(false, "Invalid Parameter");
                return false;
            }

            TextLibraryElement element = FindTextLibraryElement(libraryName);
            if (element == null ||
                element.Table == null ||
                element.IsReadOnly)
            {
                return false;
            }

            // The row is added to the cached table before storing. If StoreLibraryData then fails,
            // the cache still holds the phrase while the file does not.
            if (!BtDataSetAdapter.AddPhrase(element.Table, phrase, id, language, category, tags, comments))
            {
                return false;
            }

            return StoreLibraryData(element);
        }

        /// <summary>
        /// PhraseExists
        /// </summary>
        /// <param name="libraryName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool PhraseExists(string libraryName,
            string id)
        {
            if (string.IsNullOrWhiteSpace(libraryName) ||
                string.IsNullOrWhiteSpace(id))
            {
                _logger.Assert(false, "Invalid Parameter");
                return false;
            }

            TextLibraryElement element = FindTextLibraryElement(libraryName);
            if (element == null ||
                element.Table == null ||
                element.Table.Rows.Count == 0)
            {
                return false;
            }

            // The row value is converted with ToString, so this also matches numeric or non-string
            // ID cells. A DBNull ID becomes an empty string and never matches, because id is not
            // blank.
            return element.Table.AsEnumerable().Any(row => id.Equals(row["ID"].ToString()));
        }

        /// <summary>
        /// RefreshTranslationLibrary
        /// </summary>
        /// <remarks>
        /// This operation refreshes a cached library - after updates
        /// </remarks>
        /// <param name="libraryName"></param>
        /// <returns></returns>
        public bool RefreshTranslationLibrary(string libraryName)
        {
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                _logger.Assert(false, "Invalid Parameter");
                return false;
            }

            TextLibraryElement element = FindTextLibraryElement(libraryName);
            if (element == null)
            {
                return false;
            }

            // This reloads from the file unconditionally, so changes stored by other processes are
            // picked up.
            return LoadLibraryData(element);
        }

        /// <summary>
        /// GetLanguages
        /// </summary>
        /// <param name="libraryName"></param>
        /// <returns></returns>
        public List<Tuple<string, string>> GetLanguages(string libraryName)
        {
            if (string.IsNullOrWhiteSpace(libraryName))
            {
                _logger.Assert(false, "Invalid Parameter");
                return null;
            }

            TextLibraryElement element = FindTextLibraryElement(libraryName);
            if (element == null ||
                element.Table == null)
            {
                return null;
            }

            List<Tuple<string, string>> list = new List<Tuple<string, string>>();

            foreach (DataColumn column in element.Table.Columns)
            {
                // Only columns whose Caption differs from ColumnName are reported, as they are
                // taken to be language columns named by LoadLanguageDisplayNames. Columns that
                // kept their default caption, such as "ID", are skipped. Each entry holds (column
                // name, display caption), for example ("es-MX", its caption).
                if (column.Caption != column.ColumnName)
                {
                    list.Add(new Tuple<string, string>(column.ColumnName, column.Caption));
                }
            }

            return list;
        }

        /// <summary>
        /// GetLibraries
        /// </summary>
        /// <param name="databaseFileName"></param>
        /// <remarks>
        /// Before calling this operation, the Owner ID should be set to
        /// a valid value - because the ConnectDatabase operation will be
        /// performed - if SqlLocalServer has not already been initialized.
        /// </remarks>
        /// <returns></returns>
        public List<Tuple<string, TableUsageTypes>> GetLibraries(string databaseFileName)
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                _logger.Assert(false, "Please set the Owner ID - typically (IntPtr)pFormatDoc");
                return null;
            }

            if (string.IsNullOrWhiteSpace(databaseFileName))
            {
                _logger.Assert(false, "Invalid Parameter");
                return null;
            }

            DataBuilderDatabaseLocation location = new DataBuilderDatabaseLocation(databaseFileName, false);
            if (string.IsNullOrWhiteSpace(location.DatabaseName))
            {
                return null;
            }

            // A connection already open for this owner and file is reused, without parsing or
            // reconnecting.
            ConnectedDbListElement connection =
                FindConnectionElement(CurrentOwnerId, location.DatabaseName);

            if (connection == null)
            {
                _utilityLocation.ParseName(databaseFileName, false, true);
                if (!ConnectDatabase())
                {
                    return null;
                }
            }

            List<Tuple<string, TableUsageTypes>> aList = null;

            // The tables are listed from a separate model on the file, not from the connection
            // element.
            using (DataBuilderDatabaseModel model = new DataBuilderDatabaseModel(false, databaseFileName))
            {
                aList = model.ListTables();
            }

            return aList;
        }

        /// <summary>
        /// DetermineDatabaseState
        /// </summary>
        /// <remarks>
        /// This can be used to determine if a database is locked for external operations.
        /// </remarks>
        /// <param name="databaseFileName"></param>
        /// <returns></returns>
        public DataBuilderDatabaseFileState DetermineDatabaseState(string databaseFileName)
        {
            // A new file object is used each time, so this never touches the cached connections or
            // their refresh timers.
            DataBuilderDatabaseFile file =
                new DataBuilderDatabaseFile(new DataBuilderDatabaseLocation(databaseFileName, false));

            file.DetermineState(false, OperationType.Open);

            return file.State;
        }

        private void DisconnectAssociatedTextLibraries()
        {
            if (CurrentOwnerId == IntPtr.Zero)
            {
                return;
            }

            IEnumerable<TextLibraryElement> elements =
                _textLibraries.Where(x => x.OwnerId == CurrentOwnerId);

            if (elements == null)
            {
                return;
            }

            // The Where above is lazy and reads _textLibraries itself, so it is copied with ToList
            // before any Remove. Removing while the query is still enumerating the same list would
            // throw InvalidOperationException. The null check above never fires, because Where
            // returns an empty sequence rather than null.
            elements.ToList().ForEach(x => { _textLibraries.Remove(x); });
        }

        /// <summary>
        /// ConnectTextLibrary - while keeping the current ownerId and connection
        /// unchanged.
        /// </summary>
        /// <param name="libraryName">
        /// Name of table within database
        /// </param>
        /// <param name="databaseFileName"></param>
        /// <param name="isForTranslations"></param>
        /// <returns></returns>
        private TextLibraryElement ConnectTextLibrary(string libraryName, string databaseFileName, bool isForTranslations)
        {
            DataBuilderDatabaseLocation location = new DataBuilderDatabaseLocation(databaseFileName, false);
            if (string.IsNullOrWhiteSpace(location.DatabaseName))
            {
                return null;
            }

            // The lookup is by library name only, not by file or owner. A library already loaded
            // from one file is returned unchanged when the same name is asked for with a different
            // databaseFileName.
            TextLibraryElement element = FindTextLibraryElement(libraryName);
            if (element != null)
            {
                return element;
            }

            // ConnectDatabase reads its target only from _utilityLocation, so that field must be
            // parsed from databaseFileName before the call. The same happens in GetLibraries.
            _utilityLocation.ParseName(databaseFileName, false, true);

            if (!ConnectDatabase())
            {
                return null;
            }

            // The element is looked up again because ConnectDatabase returns only a bool.
            // ConnectDatabase can return false for an existing file it did not add (for example
            // when the file is missing), so null here is still possible.
            ConnectedDbListElement connectionInfo =
                FindConnectionElement(CurrentOwnerId, location.DatabaseName);

            if (connectionInfo == null)
            {
                return null;
            }

            element = new TextLibraryElement(connectionInfo, libraryName, isForTranslations);

            _textLibraries.Add(element);
            return element;
        }

        private bool LoadLibraryData(TextLibraryElement element)
        {
            using (DataBuilderDatabaseModel model = new DataBuilderDatabaseModel(false, element.DatabaseFileName))
            {
                if (model.LoadTable(element.Name))
                {
                    element.Table = model.Adapter.GetTable(element.Name);

                    if (element.IsTranslation)
                    {
                        // This runs only for translation libraries. It fills column captions with
                        // display names, and GetLanguages later relies on those captions.
                        BtDataSetAdapter.LoadLanguageDisplayNames(element.Table);
                    }
                }
            }

            // If LoadTable fails, Table keeps whatever an earlier load put there. A refresh that
            // fails after a successful load still returns true with the old data.
            return element.Table != null;
        }

        /// <summary>
        /// The edited cached table is merged into a freshly loaded model and the whole model is
        /// then stored. Other tables in the file are written back as they were read.
        /// </summary>
        private bool StoreLibraryData(TextLibraryElement element)
        {
            using (DataBuilderDatabaseModel model = new DataBuilderDatabaseModel(false, element.DatabaseFileName))
            {
                if (!model.Load())
                {
                    return false;
                }

                if (!model.MergeTable(element.Table))
                {
                    return false;
                }

                return model.Store(false);
            }
        }

        private class TextLibraryElement
        {
            /// <summary>
            /// OwnerId, DatabaseName, IsReadOnly and DatabaseFileName are read through the
            /// connection each time, so they follow the connection's current IsReadOnly value.
            /// </summary>
            public IntPtr OwnerId
            {
                get
                {
                    ConnectedDbListElement info = ConnectionInfo;
                    return info == null ? IntPtr.Zero : info.OwnerId;
                }
            }
            public string DatabaseName
            {
                get
                {
                    ConnectedDbListElement info = ConnectionInfo;
                    return info == null ? null : info.DatabaseName;
                }
            }

            public bool IsReadOnly
            {
                get
                {
                    ConnectedDbListElement info = ConnectionInfo;
                    return info != null && info.IsReadOnly;
                }
            }

            public string DatabaseFileName
            {
                get
                {
                    ConnectedDbListElement info = ConnectionInfo;
                    // A connection with no file is not guarded here: DatabaseFile is dereferenced
                    // directly.
                    return info == null ? null : info.DatabaseFile.FileSystemFileName;
                }
            }

            public ConnectedDbListElement ConnectionInfo { get; private set; }

            public string Name { get; private set; }

            public bool IsTranslation { get; private set; }

            public DataTable Table { get; set; }

            public TextLibraryElement(
                ConnectedDbListElement connection,
                string libraryName,
                bool isForTranslations)
            {
                ConnectionInfo = connection;
                Name = libraryName;
                IsTranslation = isForTranslations;
            }
        }

        private TextLibraryElement FindTextLibraryElement(
            string libraryName)
        {
            if (_textLibraries.Count == 0)
            {
                return null;
            }

            return _textLibraries.FirstOrDefault(
                    t => t.Name == libraryName);
        }

        private TextLibraryElement FindTextLibraryElementByFileName(
            string databaseFileName)
        {
            if (_textLibraries.Count == 0)
            {
                return null;
            }

            // File names are compared with ordinal, case-sensitive string equality.
            return _textLibraries.FirstOrDefault(
                t => t.DatabaseFileName == databaseFileName);
        }
    }
}
