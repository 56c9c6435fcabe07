namespace Seagull.Data.DataBuilder.SqlServer {
 using System;
 using System.Collections.Generic;
 using System.Diagnostics;
 using System.IO;
 using System.Text;
 using System.Data;
 using System.Data.SqlClient;
 using System.Linq;

 using Seagull.Framework.Logging;
 

 /// <summary>
 /// Gets the SQL local DB environment related information.
 /// </summary>
 public class SqlLocalDBCommander {
  public SqlLocalDBCommander() {
   // The log is static and shared by all instances; it is created the first time any commander is
   // built.
   if (_eventLog == null) { _eventLog = new Log(); }
   this.Builder = new StringBuilder();
   this.Lines = new List<string>();
  }

  /// <summary>
  /// Gets the contents of the output.
  /// </summary>
  /// <value>The output contents.</value>
  public StringBuilder Builder { get; private set; }

  /// <summary>
  /// Gets the contents of the output lines.
  /// </summary>
  /// <value>The output contents.</value>
  public List<string> Lines { get; private set; }

  /// <summary>
  /// Gets the name of SQL local database executable file.
  /// </summary>
  /// <value>The name of the exe file.</value>
  public string SqlLocalDbExe {
   get {
    // The resolved path is cached per instance. If no candidate exists, the 64-bit path is kept
    // anyway so InterfaceExists then reports false.
    if (string.IsNullOrEmpty(_sqlLocalDbExe)) {
     if (File.Exists(CnSqlLocalDbExe64)) { _sqlLocalDbExe = CnSqlLocalDbExe64; }
     else if (File.Exists(CnSqlLocalDbExe32First)) { _sqlLocalDbExe = CnSqlLocalDbExe32First; }
     else if (File.Exists(CnSqlLocalDbExe32Second)) { _sqlLocalDbExe = CnSqlLocalDbExe32Second; }
     else { _sqlLocalDbExe = CnSqlLocalDbExe64; }
    }
    return _sqlLocalDbExe;
   }
  }

  /// <summary>
  /// Creates the SQL localdb instance.
  /// </summary>
  /// <param name="name">The name of the instance. The instance name is case insensitive.</param>
  /// <param name="ver">The version of the instance. Note: This parameter is ignored when creating an automatic instance.The version
  /// must be numeric.</param>
  public void CreateInstance(string name, string ver) {
   var myName = string.IsNullOrWhiteSpace(name) ? DefaultInstance : name;
   var myVer = string.IsNullOrWhiteSpace(ver) ? DefaultVersion : ver;
   RunCommand(CreateCommand, true, myName, myVer);
  }

  /// <summary>
  /// Creates the default local database instance.
  /// </summary>
  public void CreateDefaultInstance() {
   RunCommand(InfoCommand, false);
   if (Lines.Count > 0) {
    // The info command lists one instance name per line, so a matching line means the default
    // instance already exists.
    if (Lines.Any(line => string.Compare(DefaultInstance, line, StringComparison.InvariantCultureIgnoreCase) == 0)) { return; }
   }
   RunCommand(CreateCommand, true, DefaultInstance, DefaultVersion);
  }

  /// <summary>
  /// Deletes the SQL localdb instance with the specified name.
  /// </summary>
  /// <param name="name">The instanc name to delete. The instance name is case insensitive.</param>
  public void DeleteInstance(string name) {
   var myName = string.IsNullOrWhiteSpace(name) ? DefaultInstance : name;
   RunCommand(DeleteCommand, true, myName);
  }

  /// <summary>
  /// Determines whether the SQL local database interface exists.
  /// </summary>
  /// <returns><c>true</c> if the interface exists, otherwise <c>false</c>.</returns>
  public bool InterfaceExists() {
   if (string.IsNullOrWhiteSpace(SqlLocalDbExe)) { return false; }
   return File.Exists(SqlLocalDbExe);
  }

  /// <summary>
  /// Determines whether the SQL local database instance with the specified name exists.
  /// </summary>
  /// <param name="name">The instance name. The instance name is case insensitive.</param>
  /// <returns><c>true</c> if the SQL local database instance with the specified name exists, otherwise <c>false</c> .</returns>
  public bool InstanceExists(string name) {
   if (string.IsNullOrWhiteSpace(name)) { return false; }
   List<string> instances = ListInstances();
   if (instances == null) { return false; }
   // Case-insensitive compare, because instance names are case insensitive.
   return instances.Any(i => string.Compare(i, name, true) == 0);
  }

  /// <summary>
  /// Returns the SQL local database instance list.
  /// </summary>
  /// <returns>The instance list.</returns>
  public List<string> ListInstances() {
   RunCommand(InfoCommand, false);
   // No output lines give null, not an empty list.
   if (Lines.Count < 1) { return null; }
   // Copied because Lines is cleared and refilled by the next RunCommand.
   return new List<string>(Lines);
  }

  /// <summary>
  /// Lists the SQL local databases created under the specified instance name.
  /// </summary>
  /// <param name="instanceName">Name of the instance.</param>
  /// <remarks>The built message output is stored in Builder and Lines is updated with the result list.</remarks>
  public void ListDatabases(string instanceName) {
   try {
    using (var conn = CreateConnection(instanceName)) {
     conn.Open();
     var dtDbs = conn.GetSchema(DatabasesCollectionName);
     // On an empty result Lines is left untouched and still holds its earlier contents.
     if (dtDbs == null || dtDbs.Rows.Count == 0) { return; }
     Lines.Clear();
     foreach (DataRow row in dtDbs.Rows) {
      if (row == null || row[DatabaseNameName] == DBNull.Value) { continue; }
      var name = row[DatabaseNameName] as string;
      if (string.IsNullOrWhiteSpace(name)) { continue; }
      if (_systemDBs.Contains(name.ToLower())) { continue; }
      Lines.Add(name);
     }
     if (Lines.Count > 0) {
      Builder.Clear();
      Lines.ForEach(x => { if (!string.IsNullOrWhiteSpace(x)) { Builder.AppendLine(x); } });
      _eventLog.Info(Builder.ToString());
     }
    }
   }
   catch (Exception ex) {
    _eventLog.Error(ex.Message);
    throw new DataBuilderDatabaseException(ex);
   }
  }

  /// <summary>
  /// Starts the SQL local database instance with the specified name.
  /// </summary>
  /// <param name="name">The instance name to start.</param>
  public void StartInstance(string name) {
   var myName = string.IsNullOrWhiteSpace(name) ? DefaultInstance : name;
   RunCommand(StartCommand, true, myName);
  }

  /// <summary>
  /// Stops the SQL local database instance with the specified name.
  /// </summary>
  /// <param name="name">The instance name to stop.</param>
  public void StopInstance(string name) {
   var myName = string.IsNullOrWhiteSpace(name) ? DefaultInstance : name;
   RunCommand(StopCommand, true, myName);
  }

  /// <summary>
  /// Shows the version of the specified SQL local database instance.
  /// </summary>
  public void ShowVersion() {
   RunCommand(VersionCommand, true);
  }

  /// <summary>
  /// Reads the information of all SQL local database instances.
  /// </summary>
  /// <remarks>The built message output is stored in Builder and Lines is updated with the result list.</remarks>
  public void ReadAllInstanceInfo() {
   RunCommand(InfoCommand, false);
   if (Lines.Count < 1) { return; }
   // Copied because each RunCommand below clears Lines.
   var instances = new List<string>(Lines);
   var myLines = new List<string>();
   foreach (var name in instances) {
    // The info command run with a name reports that instance's details and not the list.
    RunCommand(InfoCommand, false, name);
    if (Lines.Count > 0) { myLines.AddRange(Lines); }
   }
   if (myLines.Count > 0) {
    Builder.Clear();
    myLines.ForEach(x => { if (!string.IsNullOrWhiteSpace(x)) { Builder.AppendLine(x); } });
    _eventLog.Info(Builder.ToString());
   }
  }

  /// <summary>
  /// Executes the specified command with the specified arguements.
  /// </summary>
  /// <param name="command">The command to execute.</param>
  /// <param name="showOutput">Specify whether to show output on the event log.</param>
  /// <param name="args">The optional command arguments (must be separate strings).</param>
  /// <remarks>The built message output is stored in Builder and Lines is updated with the result list.</remarks>
  public void RunCommand(string command, bool showOutput, params string[] args) {
   // Each argument is quoted and inner quotes escaped, so a name with spaces stays one argument,
   // e.g. my inst becomes "my inst".
   var arguments = command + " " + string.Join(" ", args.Select(arg => "\"" + (arg ?? string.Empty).Replace("\"", "\\\"") + "\""));
   var p = new Process();

   p.StartInfo.CreateNoWindow = true;
   p.StartInfo.UseShellExecute = false;
   p.StartInfo.RedirectStandardOutput = true;
   p.StartInfo.RedirectStandardError = true;
   p.StartInfo.FileName = SqlLocalDbExe;
   p.StartInfo.Arguments = arguments;
   p.Start();
   Builder.Clear();
   Lines.Clear();
   string line = null;
   // Standard output is read to its end before standard error; a child that fills the error pipe
   // first can stall both sides.
   while (!p.StandardOutput.EndOfStream) {
    line = p.StandardOutput.ReadLine();
    // With showOutput the text goes to Builder and Lines stays empty; otherwise it goes to Lines,
    // which the listing callers parse.
    if (showOutput) { Builder.AppendLine(line); }
    else { Lines.Add(line); }
   }
   while (!p.StandardError.EndOfStream) { 
    line = p.StandardError.ReadLine();
    if (showOutput) { Builder.AppendLine(line); }
    else { Lines.Add(line); }
   }
   if (showOutput && Builder.Length > 0) { _eventLog.Info(Builder.ToString()); }
   // The wait comes after both streams are drained, so it mostly covers process exit after output
   // ends; a process still running then is killed, and the process is disposed.
   if (!p.WaitForExit(20000)) { p.Kill(); }  // it will wait for a maximum this amount of milliseconds
   p.Dispose();
  }

  #region Private methods
  /// <summary>
  /// Creates a SQL connection.
  /// </summary>
  /// <param name="instance">The instance name.</param>
  /// <returns>The SQL connection.</returns>
  SqlConnection CreateConnection(string instance, string database = null) {
   var connString = new SqlConnectionStringBuilder();
   // Falls back to the default instance when no instance name is given, and uses Windows
   // authentication.
   connString.DataSource = @"(localdb)\" + (string.IsNullOrWhiteSpace(instance) ? DefaultInstance : instance);
   connString.IntegratedSecurity = true;
   if (!string.IsNullOrWhiteSpace(database)) { connString.InitialCatalog = database; }
   return new SqlConnection(connString.ConnectionString);
  }

  /// <summary>
  /// The paths point to the SQL Server 2014 (120) tools folder, matching DefaultVersion "12.0".
  /// </summary>
  readonly static string CnSqlLocalDbExe64 = Environment.ExpandEnvironmentVariables("%ProgramW6432%") +
   @"\Microsoft SQL Server\120\tools\binn\SqlLocalDB.exe";
  readonly static string CnSqlLocalDbExe32First = Environment.GetEnvironmentVariable("ProgramFiles") +
   @"\Microsoft SQL Server\120\tools\binn\SqlLocalDB.exe";
  readonly static string CnSqlLocalDbExe32Second = Environment.GetEnvironmentVariable("ProgramFiles(x86)") +
   @"\Microsoft SQL Server\120\tools\binn\SqlLocalDB.exe";

  #endregion Private methods

  #region Constants
  /// <summary>
  /// The default SQL local database instance name.
  /// </summary>
  public const string DefaultInstance = "BarTender_DataBuilder_2019";

  /// <summary>
  /// The default SQL local database version.
  /// </summary>
  public const string DefaultVersion = "12.0";

  /// <summary>
  /// Defines the c command, which creates the specified instance name.
  /// </summary>
  public const string CreateCommand = "c";

  /// <summary>
  /// Defines the d command, which deletes the specified instance name.
  /// </summary>
  public const string DeleteCommand = "d";

  /// <summary>
  /// Defines the deldb command, which deletes the specified database name from its whole name: DataSource + InitialCatalog.
  /// </summary>
  public const string DeleteDbCommand = "deldb";

  /// <summary>
  /// Defines info command, which lists the local instances and specified instance information.
  /// </summary>
  public const string InfoCommand = "i";

  /// <summary>
  /// Defines the l command, which lists all databases for the specified instance.
  /// </summary>
  public const string ListDbsCommand = "l";

  /// <summary>
  /// Defines start command, which starts the specified local instance.
  /// </summary>
  public const string StartCommand = "s";

  /// <summary>
  /// Defines stop command, which stops the specified local instance.
  /// </summary>
  public const string StopCommand = "p";

  /// <summary>
  /// Defines version command, which prints version and exits.
  /// </summary>
  public const string VersionCommand = "v";

  const string DatabasesCollectionName = "Databases"; //to use in GetSchema
  const string DatabaseNameName = "DATABASE_NAME";    //to use in GetSchema
  static readonly List<string> _systemDBs = new List<string> { //those databases are excluded from processing
    "master", "model", "msdb", "tempdb"
   };
  static Log _eventLog;
  #endregion Constants

  #region Fields
  string _sqlLocalDbExe;
  #endregion Fields
 }
}
