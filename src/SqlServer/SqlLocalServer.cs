namespace Seagull.Data.DataBuilder.SqlServer {
 using System;
 using System.IO;
 using System.Collections.Generic;
 using System.Data;
 using System.Data.SqlClient;
 
 using Seagull.Framework.Logging;
 using Seagull.Framework.Utility;
 

 /// <summary>
 /// Specifies helper methods for the local SQL server database.
 /// </summary>
 public static class SqlLocalServer {
  /// <summary>
  /// Gets or sets the raw server name, such as, "BarTender_DataBuilder_2019".
  /// </summary>
  /// <value>The name of the raw server.</value>
  public static string RawServerName {
   get { return _server; }
   set { _server = value; }
  }

  /// <summary>
  /// Gets the server name. The server name is composed of a prefix and the raw server name, such as,
  /// "(LocalDB)\BarTender_DataBuilder_2019".
  /// </summary>
  /// <value>The name of the server.</value>
  public static string ServerName { get { return LocalInstanceNameOf(RawServerName); } }

  /// <summary>
  /// Gets or sets the path associated with the local database instances.
  /// </summary>
  /// <value>The SQL local database path.</value>
  public static string LocalDbPath {
   get {
    if (!string.IsNullOrWhiteSpace(_localDbPath)) { return _localDbPath; }
    return DefaultLocalDbPath;
   }
   set { _localDbPath = value; }
  }

  /// <summary>
  /// Gets the default SQL local database path, such as "Path_to_LocalApplicationData\Seagull_Scientific,_Inc".
  /// </summary>
  /// <value>The default SQL local database path.</value>
  public static string DefaultLocalDbPath {
   get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Seagull_Scientific,_Inc"; }
  }

  /// <summary>
  /// The SQL local server prefix.
  /// </summary>
  public const string LocalServerPrefix = @"(LocalDB)\";

  /// <summary>
  /// The default SQL local server name.
  /// </summary>
  public const string DefaultServer = SqlLocalDBCommander.DefaultInstance;

  /// <summary>
  /// The SQL server database name corresponding to master database.
  /// </summary>
  public const string MasterDatabaseName = "master";

  const string DatabaseNameName = "DATABASE_NAME";    //to use in GetSchema
  const string DatabasesCollectionName = "Databases"; //to use in GetSchema

  /// <summary>
  /// Tries to create a SQL local server database.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <returns><c>true</c> if the database is created, otherwise <c>false</c>.</returns>
  /// <exception cref="Seagull.Data.DataBuilder.SqlServer.DataBuilderDatabaseException">if any of the specified parameter if invalid.</exception>
  public static bool CreateDatabase(string databaseName) {
   if (!ErrorCheck(databaseName)) { return false; }
   try {
    using (var connector = new SqlConnector(ServerName, MasterDatabaseName)) {
     SqlConnection connection = connector.Connect();
     if (!connector.IsOpen) { return false; }
     var dbName = SqlDatabase.SqlNameOf(databaseName);
     // An existing database with the same name is detached first so CREATE DATABASE does not fail
     // on a duplicate; detaching leaves its files on disk, unlike a drop.
     if (ExecDatabaseConnectedSql(connection, dbName)) { DetachDatabase(dbName); }
     using (var command = connection.CreateCommand()) {
      // The name goes into the SQL text unparameterized because CREATE DATABASE takes no parameter
      // for the name; it relies on ErrorCheck and SqlNameOf having validated it.
      command.CommandText = string.Format("CREATE DATABASE {0}", dbName);
      command.ExecuteNonQuery();
     }
    }
    return true;
   }  
   catch (DataBuilderDatabaseException ex) {
    // Rethrown as is so an already-wrapped error is not wrapped a second time by the catch below.
    throw ex;
   }
   catch (Exception ex) { throw new DataBuilderDatabaseException(ex); }
  }

  /// <summary>
  /// Tries to create a SQL local server database with an empty database file.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <param name="dbFilePath">The database file path.</param>
  /// <param name="logFilePath">The database log file path.</param>
  /// <param name="forAttach"><c>true</c> if the database will be attached (specifies whether "FOR ATTACH" clause will be
  /// included in the built create SQL command).</param>
  /// <returns><c>true</c> if the database is created, otherwise <c>false</c>.</returns>
  /// <exception cref="Seagull.Data.DataBuilder.SqlServer.DataBuilderDatabaseException">if any of the specified parameter if invalid.</exception>
  public static bool CreateDatabaseOnFile(string databaseName, string dbFilePath, string logFilePath, bool forAttach) {
   if (!ErrorCheck(databaseName, dbFilePath)) { return false; }
   if (forAttach && !File.Exists(dbFilePath)) { return false; }
   try {
    using (var connector = new SqlConnector(ServerName, MasterDatabaseName)) {
     SqlConnection connection = connector.Connect();
     if (!connector.IsOpen) { return false; }
     var dbName = SqlDatabase.SqlNameOf(databaseName);
     if (ExecDatabaseConnectedSql(connection, dbName)) { DetachDatabase(dbName); }
     using (var command = connection.CreateCommand()) {
      // Single quotes in the path are doubled so a path like C:\O'Neil\a.mdf stays one string
      // literal; the logical file name reuses the database name.
      command.CommandText = string.Format("CREATE DATABASE {0} ON (NAME = N'{0}', FILENAME = '{1}')", dbName, dbFilePath.Replace("'", "''"));

      // With no log path given, the log defaults to "<external name>_log.ldf" beside the data
      // file, so the check below looks there.
      var actualLogFilePath = string.IsNullOrWhiteSpace(logFilePath) ?
       StandardDbLogFileName(databaseName, Path.GetDirectoryName(dbFilePath)) : logFilePath;

      var logFileExists = File.Exists(actualLogFilePath);
      // For attach, the log file is listed only if it exists; without it, SQL Server tries to
      // rebuild the log from the data file alone. A new database is given the log file only when
      // none is on disk there, since the server refuses to create over an existing file.
      if (forAttach) {
       if (logFileExists) {
        command.CommandText += string.Format(", (FILENAME = '{0}')", actualLogFilePath.Replace("'", "''"));
       }
       command.CommandText += " FOR ATTACH";
      }
      else if (!logFileExists) {
       command.CommandText += string.Format(" LOG ON (FILENAME = '{0}')", actualLogFilePath.Replace("'", "''"));
      }
      command.ExecuteNonQuery();
     }
    }
    // Success is judged by the data file being on disk, not by ExecuteNonQuery, so a create that
    // leaves no file returns false.
    return File.Exists(dbFilePath);
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) { throw new DataBuilderDatabaseException(ex); }
  }

  /// <summary>
  /// Checks whether the specified database is connected.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <returns><c>true</c> if the specified database is connected, otherwise <c>false</c>.</returns>
  /// <exception cref="DataBuilderDatabaseException">if any error occurs.</exception>
  public static bool IsDatabaseConnected(string databaseName) {
   if (!ErrorCheck(databaseName)) { return false; }
   try {
    // A null database name means the connection opens on the login's default database; DB_ID works
    // from any database.
    using (var connector = new SqlConnector(ServerName, null)) {
     SqlConnection connection = connector.Connect();
     if (!connector.IsOpen) { return false; }
     // The raw name is passed here, unlike CreateDatabase, which first converts it with SqlNameOf.
     return ExecDatabaseConnectedSql(connection, databaseName);
    }
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) {
    _logger.Assert(false, ex.Message);
    throw new DataBuilderDatabaseException(ex);
   }
  }

  /// <summary>
  /// Checks whether the database server is connected.
  /// </summary>
  /// <returns><c>true</c> if the specified database is connected, otherwise <c>false</c>.</returns>
  /// <exception cref="DataBuilderDatabaseException">if any error occurs.</exception>
  public static bool IsDatabaseServerConnected() {
   if (string.IsNullOrWhiteSpace(ServerName)) { 
    _logger.Assert(false, "Invalid Server Name");
    return false; 
   }
   try {
    using (var connector = new SqlConnector(ServerName, null)) {
     connector.Connect();
     return connector.IsOpen;
    }
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) {
    _logger.Assert(false, ex.Message);
    throw new DataBuilderDatabaseException(ex); 
   }
  }
  
  /// <summary>
  /// Gets the name and path of the database file associated with the specified database.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <returns>The name and path of the specified database file; otherwise <c>null</c> if it cannot be found.</returns>
  /// <exception cref="DataBuilderDatabaseException">if any error occurs.</exception>
  public static string GetDatabaseFileName(string databaseName) {
   if (!ErrorCheck(databaseName)) { return null; }
   try {
    using (var connector = new SqlConnector(ServerName, MasterDatabaseName)) {
     SqlConnection connection = connector.Connect();
     if (!connector.IsOpen) { return null; }
     using (SqlCommand cd = connection.CreateCommand()) {
      var strSql = "SELECT Physical_name FROM sys.master_files mf INNER JOIN sys.databases db ON db.database_id = mf.database_id " +
       "WHERE type_desc = N'ROWS' AND db.Name = @databaseName";
      cd.CommandText = strSql;
      cd.Parameters.AddWithValue("@databaseName", databaseName);
      cd.CommandType = CommandType.Text;
      var value = cd.ExecuteScalar();
      if (value == null || value == DBNull.Value) { return null; }
      return value.ToString();
     }
    }
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) {
    _logger.Assert(false, ex.Message);
    throw new DataBuilderDatabaseException(ex); 
   }
  }

  /// <summary>
  /// Tries to detach the specified database from the database server.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <returns><c>true</c> if detaching has succeeded, otherwise <c>false</c>.</returns>
  /// <exception cref="DataBuilderDatabaseException">if any error occurs.</exception>
  public static bool DetachDatabase(string databaseName) {
   if (!ErrorCheck(databaseName)) { return false; }
   try {
    using (var connector = new SqlConnector(ServerName, MasterDatabaseName)) {
     SqlConnection connection = connector.Connect();
     if (!connector.IsOpen) { return false; }
     using (SqlCommand cd = connection.CreateCommand()) {
      // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and drops other sessions so sp_detach_db is
      // not blocked by open connections. The name is bracket-quoted with "]" doubled, e.g. a]b
      // becomes [a]]b].
      cd.CommandText = string.Format("USE master;ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;" +
       "exec master.dbo.sp_detach_db @dbname = @databaseName, @skipchecks = N'true'",
       databaseName.Replace("]", "]]"));
      // sp_detach_db takes the name as a real parameter, so only the ALTER statement needs the
      // escaped literal.
      cd.Parameters.AddWithValue("@databaseName", databaseName);
      cd.ExecuteNonQuery();
     }
     return true;
    }
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) {
    _logger.Assert(false, ex.Message);
    throw new DataBuilderDatabaseException(ex); 
   }
  }

  /// <summary>
  /// Tries to drop the specified database from the database server.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <returns><c>true</c> if dropping has succeeded, otherwise <c>false</c>.</returns>
  /// <exception cref="DataBuilderDatabaseException">if any error occurs.</exception>
  public static bool DropDatabase(string databaseName) {
   // A database that is not present counts as already dropped, so this returns true; an invalid
   // name still throws through ErrorCheck.
   if (!IsDatabaseConnected(databaseName)) { return true; }
   try {
    using (var connector = new SqlConnector(ServerName, MasterDatabaseName)) {
     SqlConnection connection = connector.Connect();
     if (!connector.IsOpen) { return false; }
     using (SqlCommand cd = connection.CreateCommand()) {
      // Forcing single-user first ends other sessions so DROP DATABASE does not fail on a database
      // in use; the drop also deletes its files.
      cd.CommandText = string.Format("USE master;ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE;DROP DATABASE [{0}]",
       databaseName.Replace("]", "]]"));
      cd.ExecuteNonQuery();
     }
     return true;
    }
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) {
    _logger.Assert(false, ex.Message);
    throw new DataBuilderDatabaseException(ex); 
   }
  }

  /// <summary>
  /// Lists the connected all databases.
  /// </summary>
  /// <returns>The list of all database names if any; otherwise <c>null</c>, if no database is connected.</returns>
  /// <exception cref="DataBuilderDatabaseException">if any error occurs.</exception>
  public static List<string> ListConnectedDatabases() {
   if (!ErrorCheckBase()) { return null; }
   var list = new List<string>();
   try {
    using (var connector = new SqlConnector(ServerName, null)) {
     SqlConnection conn = connector.Connect();
     if (!connector.IsOpen) { return null; }
     // The "Databases" schema collection lists every database on the server, including the system
     // ones filtered out below.
     var dtDbs = conn.GetSchema(DatabasesCollectionName);
     if (dtDbs == null || dtDbs.Rows.Count == 0) { return null; }
     foreach (DataRow row in dtDbs.Rows) {
      if (row == null || row[DatabaseNameName] == DBNull.Value) { continue; }
      var name = row[DatabaseNameName] as string;
      if (string.IsNullOrWhiteSpace(name)) { continue; }
      // The name is lowered before comparing so "Master" and "MASTER" are skipped as well.
      if (_systemDBs.Contains(name.ToLower())) { continue; }
      list.Add(name);
     }
    }
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) {
    _logger.Assert(false, ex.Message);
    throw new DataBuilderDatabaseException(ex); 
   }
   // An empty result is returned as null, not as an empty list, so callers check for null only.
   if (list.Count <= 0) { return null; }
   return list;
  }

  /// <summary>
  /// Lists the connected databases and their physical files.
  /// </summary>
  /// <returns>The list of database names and files if any; otherwise <c>null</c>.</returns>
  /// <exception cref="DataBuilderDatabaseException">if any error occurs.</exception>
  public static List<Tuple<string, string>> ListConnectedDatabasesAndFiles() {
   if (!ErrorCheckBase()) { return null; }
   var list = new List<Tuple<string, string>>();
   try {
    using (var connector = new SqlConnector(ServerName, null)) {
     SqlConnection connection = connector.Connect();
     if (!connector.IsOpen) { return null; }
     using (SqlCommand cd = connection.CreateCommand()) {
      const string valueDBName = "DBName";
      const string valueFileName = "FileName";
      // Only ROWS files are selected, so each database yields its data file and never its log.
      var strSql = string.Format("SELECT db.name AS {0}, Physical_name AS {1} FROM sys.master_files mf INNER JOIN sys.databases db ON db.database_id = mf.database_id " +
       "WHERE type_desc = N'ROWS'", valueDBName, valueFileName);
      cd.CommandText = strSql;
      cd.CommandType = CommandType.Text;
      using (var adp = new SqlDataAdapter(cd)) {
       DataTable dtData = new DataTable();
       // An empty result set returns null at once, just as an empty filtered list does at the end.
       if (adp.Fill(dtData) <= 0) { return null; }
       foreach (DataRow row in dtData.Rows) {
        var value = row[valueDBName];
        if (value == null || value == DBNull.Value) { continue; }
        var db = value.ToString();
        string path = null;
        value = row[valueFileName];
        if (value != null && value != DBNull.Value) { path = value.ToString(); }
        if (string.IsNullOrWhiteSpace(db) || string.IsNullOrWhiteSpace(path)) { continue; }
        // Entries whose file no longer exists on disk are left out, so only databases with files
        // still present are listed.
        if (!File.Exists(path)) { continue; }
        list.Add(new Tuple<string, string>(db, path));
       }
      }
     }
    }
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) {
    _logger.Assert(false, ex.Message);
    throw new DataBuilderDatabaseException(ex); 
   }
   if (list.Count <= 0) { return null; }
   return list;
  }

  /// <summary>
  /// Lists the databases and files on the specified path using the specified database mask.
  /// </summary>
  /// <param name="path">The directory path to search for database files.</param>
  /// <param name="databaseMask">The database mask, such as, "*.mdf" or "*.ldf".</param>
  /// <returns>The database/file list if it can be found in the specified directory; otherwise <c>null</c>.</returns>
  public static List<Tuple<string, string>> ListDatabasesAndFilesOnPath(string path, string databaseMask) {
   if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) { return null; }
   // The mask is passed straight to Directory.GetFiles; the database name is the file name without
   // extension, e.g. D:\x\Db1.mdf gives "Db1".
   var fileNames = Directory.GetFiles(path, databaseMask);
   if (fileNames == null || fileNames.Length == 0) { return null; }
   var list = new List<Tuple<string, string>>();
   foreach (var name in fileNames) {
    list.Add(new Tuple<string, string>(Path.GetFileNameWithoutExtension(name), name));
   }
   return list;
  }

  /// <summary>
  /// Gets the standard database file name based on the specified database name and path.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <param name="filePath">The database file path. The path associated with the default local SQL database (<see cref="Seagull.Data.DataBuilder.SqlServer.
  /// SqlLocalServer.LocalDbPath">SqlLocalServer.LocalDbPath</see>) will be used if path is <c>null</c>.</param>
  /// <returns>The standard database file name for the specified database name and path.</returns>
  public static string StandardDbFileName(string databaseName, string filePath = null) {
   // Only null falls back to LocalDbPath; an empty string is passed on to Path.Combine.
   if (filePath == null) { filePath = LocalDbPath; }
   return Path.Combine(filePath, databaseName + ".mdf");
  }

  /// <summary>
  /// Gets the standard database log file name based on the specified database name and path.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <param name="filePath">The database file path. The path associated with the default local SQL database (<see cref="Seagull.Data.DataBuilder.SqlServer.
  /// SqlLocalServer.LocalDbPath">SqlLocalServer.LocalDbPath</see>) will be used if path is <c>null</c>.</param>
  /// <returns>The standard database log file name for the specified database name and path.</returns>
  public static string StandardDbLogFileName(string databaseName, string filePath = null) {
   if (filePath == null) { filePath = LocalDbPath; }
   // The log name uses the external form of the database name, while StandardDbFileName uses the
   // name as given, so the two can differ.
   return Path.Combine(filePath, string.Format("{0}_log.ldf", DataBuilderDatabaseLocation.ExternalNameOf(databaseName)));
  }

  /// <summary>
  /// Gets the standard database log file name based on the specified database name and path.
  /// </summary>
  /// <param name="fullDatabasePath">The full database file path, such as, D:\MyFolder\Database1.mdf.</param>
  /// <returns>The standard database log file name for the specified database name and path.</returns>
  public static string StandardDbLogFileNameFromPath(string fullDatabasePath) {
   if (string.IsNullOrWhiteSpace(fullDatabasePath)) { return null; }
   string dir = Path.GetDirectoryName(fullDatabasePath);
   string name = Path.GetFileNameWithoutExtension(fullDatabasePath);
   // For D:\MyFolder\Database1.mdf this gives D:\MyFolder\Database1_log.ldf.
   return Path.Combine(dir, string.Format("{0}_log.ldf", name));
  }

  /// <summary>
  /// Ensures the existence of the specified or default local SQL database instance.
  /// </summary>
  /// <param name="name">The instance name. The <see cref="Seagull.Data.DataBuilder.SqlServer.SqlLocalServer.RawServerName">raw server
  /// name</see> will be used if this parameter is <c>null</c>.</param>
  /// <returns>The error code specifying the result of ensuring the specified database instance.</returns>
  /// <exception cref="Seagull.Data.DataBuilder.SqlServer.DataBuilderDatabaseException">if any error occurs.</exception>
  /// <remarks>This method has to be called first before trying any local SQL database server operations.</remarks>
  public static LocalDbConnectError EnsureInstanceExistence(string name) {
   // A null or blank name falls back to RawServerName, which is the instance name without the
   // "(LocalDB)\" prefix.
   name = string.IsNullOrWhiteSpace(name) ? RawServerName : name;

   var commander = new SqlLocalDBCommander();
   if (!commander.InterfaceExists()) { return LocalDbConnectError.NoInterface; }

   // Creation is skipped when the instance already exists; instance names compare
   // case-insensitively.
   if (commander.InstanceExists(name)) { return LocalDbConnectError.Success; }
   commander.CreateInstance(name, SqlLocalDBCommander.DefaultVersion);

   // The instance is queried again because CreateInstance reports no result, so this is the only
   // check that creation worked.
   if (!commander.InstanceExists(name)) { return LocalDbConnectError.CannotCreateInstance; }

   return LocalDbConnectError.Success;
  }

  /// <summary>
  /// Creates the internal local SQL database connection string, suitable for establishing connection inside the application being
  /// developed.
  /// </summary>
  /// <param name="connectionString">The connection string.</param>
  /// <param name="databaseName">Name of the database.</param>
  /// <param name="isEmbedded">If set to <c>true</c> the specified database is an embedded database and the specified connection
  /// string has the internal database name.</param>
  /// <returns>The internal local SQL database connection string; otherwise <c>null</c> if the internal conection string can't be
  /// created.</returns>
  /// <exception cref="Seagull.Data.DataBuilder.SqlServer.DataBuilderDatabaseException">if any error occurs.</exception>
  public static string InternalConnectionString(string connectionString, string databaseName, bool isEmbedded) {
   if (string.IsNullOrWhiteSpace(connectionString)) { return null; }
   try {
    SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
    // AttachDBFilename is removed so the string connects to the already attached database by
    // catalog, not by file.
    builder.Remove("AttachDBFilename");
    // An embedded connection string already carries the internal database name, so the catalog is
    // left as given.
    if (isEmbedded) { return builder.ConnectionString; }

    builder.InitialCatalog = DataBuilderDatabaseLocation.InternalNameOf(databaseName);
    return builder.ConnectionString;
   }
   catch (DataBuilderDatabaseException ex) {
    throw ex;
   }
   catch (Exception ex) {
    _logger.Assert(false, ex.Message);
    throw new DataBuilderDatabaseException(ex); 
   }
  }

  /// <summary>
  /// Gets the name of the local instance by adding the standard prefix to the raw local SQL database server name.
  /// </summary>
  /// <param name="rawServerName">Raw name of the server.</param>
  /// <returns>The name of the local instance; otherwise <c>null</c> if the raw name is invalid.</returns>
  public static string LocalInstanceNameOf(string rawServerName) {
   if (string.IsNullOrWhiteSpace(rawServerName)) { return null; }
   return LocalServerPrefix + rawServerName;
  }

  /// <summary>
  /// Extracts the database name from the specified database file name.
  /// </summary>
  /// <param name="fileName">Name of the file.</param>
  /// <returns>The database name extracted from the specified database file name if this operation is
  /// successful; otherwise <c>null</c> if unable to extract.</returns>
  public static string ExtractDbNameFromFileName(string fileName) {
   if (string.IsNullOrWhiteSpace(fileName)) { return null; }
   return Path.GetFileNameWithoutExtension(fileName);
  }

  /// <summary>
  /// Extracts the database file path from the specified database file name.
  /// </summary>
  /// <param name="fileName">Name of the file.</param>
  /// <returns>The database file path extracted from the specified database file name if this operation is
  /// successful; otherwise <c>null</c> if unable to extract.</returns>
  public static string ExtractDbPathFromFileName(string fileName) {
   if (string.IsNullOrWhiteSpace(fileName)) { return null; }
   // A bare file name with no directory separator yields null, not an empty directory.
   if (fileName.Contains("" + Path.DirectorySeparatorChar)) {
    return Path.GetDirectoryName(fileName);
   }
   return null;
  }

  /// <summary>
  /// Determines whether the specified database name is valid, raises error if not.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <returns><c>true</c> if the specified database name is valid; <c>false</c> if the specified database name is <c>null</c>.</returns>
  /// <exception cref="Seagull.Data.DataBuilder.SqlServer.DataBuilderDatabaseException">if any error occurs.</exception>
  public static bool ErrorCheck(string databaseName) {
   if (!ErrorCheckBase()) { return false; }
   if (string.IsNullOrWhiteSpace(databaseName)) {
    _logger.Assert(false, "null Database Name");
    throw new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidDatabaseName);
   }
   // A name that fails validation is tried again in its SqlNameOf form, and only fails if both
   // forms are invalid.
   if (!DatabaseNameValidator.IsValid(databaseName)) {
    var sqlDatabaseName = SqlDatabase.SqlNameOf(databaseName);
    if (!DatabaseNameValidator.IsValid(sqlDatabaseName)) {
     _logger.Assert(false, "{0}: Invalid Database Name", sqlDatabaseName);
     throw new DataBuilderDatabaseException(string.Format(Seagull.Data.DataBuilder.Properties.Resources.DatabaseNameErrorFormat,
      databaseName), DataBuilderDatabaseErrorCode.InvalidDatabaseName);
    }
   }
   return true;
  }

  /// <summary>
  /// Tries to run common internal error check.
  /// </summary>
  /// <returns><c>true</c> if no error is detected, otherwise <c>false</c> if any error is detected.</returns>
  /// <exception cref="Seagull.Data.DataBuilder.SqlServer.DataBuilderDatabaseException">if an error is detected</exception>
  static bool ErrorCheckBase() {
   // ServerName is null whenever RawServerName is blank, so this catches an unset server name too.
   if (string.IsNullOrWhiteSpace(ServerName)) { 
    _logger.Assert(false, "null Server Name");
    throw new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidServer);
   }
   return true;
  }

  /// <summary>
  /// Tries to run common internal error check.
  /// </summary>
  /// <param name="databaseName">Name of the database.</param>
  /// <param name="dbFilePath">The database file path.</param>
  /// <returns><c>true</c> if no error is detected, otherwise <c>false</c> if any error is detected.</returns>
  /// <exception cref="Seagull.Data.DataBuilder.SqlServer.DataBuilderDatabaseException">if an error is detected</exception>
  static bool ErrorCheck(string databaseName, string dbFilePath) {
   if (!ErrorCheck(databaseName)) { return false; }
   if (string.IsNullOrWhiteSpace(dbFilePath)) {
    _logger.Assert(false, "null database file path");
    throw new DataBuilderDatabaseException(DataBuilderDatabaseErrorCode.InvalidParameter);
   }
   return true;
  }

  /// <summary>
  /// Executes the SQL command to check whether the specified database is connected.
  /// </summary>
  /// <param name="connection">The SQL connection.</param>
  /// <param name="databaseName">Name of the database.</param>
  /// <returns><c>true</c> if the specified database is connected, otherwise <c>false</c>.</returns>
  static bool ExecDatabaseConnectedSql(SqlConnection connection, string databaseName) {
   using (var command = connection.CreateCommand()) {
    // DB_ID returns NULL for an unknown database, so the query yields 1 only if the database
    // exists.
    command.CommandText = "IF DB_ID(@databaseName) IS NOT NULL SELECT 1 ELSE SELECT 0";
    command.Parameters.AddWithValue("@databaseName", (object)databaseName ?? DBNull.Value);
    var result = command.ExecuteScalar();
    if (result == null || result == DBNull.Value) { return false; }
    int val;
    // The scalar is parsed through its text form so either int or other numeric types returning
    // "1" are accepted.
    if (int.TryParse(result.ToString(), out val)) {
     return (val > 0);
    }
   }
   return false;
  }

  /// <summary>
  /// Stored in lower case to match the lowered names compared against it.
  /// </summary>
  static readonly List<string> _systemDBs = new List<string> { 
    MasterDatabaseName, "model", "msdb", "tempdb"
   };
  static readonly Log _logger = new Log();

  /// <summary>
  /// Starts as the default instance name until RawServerName is set.
  /// </summary>
  static string _server = DefaultServer;
  static string _localDbPath;
 }
}
