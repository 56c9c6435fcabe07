/*
 * Holds one Data Builder database reference and derives it from a single input string, either a
 * bare name or a file path whose stem becomes the database name. ParseName is the entry point. It
 * snapshots the previous name, file and path into the Original fields and clears them, and on
 * unusable input it restores the snapshot. DatabaseNameChanged compares against that snapshot.
 * Names come from a namer that every instance shares, and the DatabaseName setter returns the
 * replaced name to it. Mapped copies live in a mapped folder and carry a _mapped suffix.
 */
using System;
using System.IO;
using System.Linq;

using Seagull.Framework.Logging;
using Seagull.Framework.Utility;
using Seagull.Librarian.LocationSetup;

using Seagull.Data.DataBuilder.Properties;

namespace Seagull.Data.DataBuilder
{
	/// <summary>
	/// Class for managing various Data Builder connection locations.
	/// </summary>
	//******************************************************************************************************
	public class DataBuilderDatabaseLocation : ICloneable
	{
		/// <summary>
		/// This path is saved by SaveState and put back by RestoreState, alongside the Original
		/// properties.
		/// </summary>
		private	string	_oldPathToFile;

		private	string	_databaseName;
		private string	_pathToFile;
		/// <summary>
		/// Cache for MappedFileLocation, filled on first read.
		/// </summary>
		private string	_mappedLocation;
		
		public static readonly string FileExtension = ".btdb";
		public static readonly string BackupPostfix = "_backup";
		
		public static readonly string DatabaseNamePrefix = "DBldr#";
		private static readonly string MappedPostfix = "_mapped";
		
		//----------------------------------------------------------------------------------------------------
		private static SerialNamer _databaseNamer = new SerialNamer(Resources.DatabaseNameText, "{0}{1}", 1, 64);
		private static DotNetLocationManager _locationManager = new DotNetLocationManager();
		private static Log _logger = new Log();
		
		//----------------------------------------------------------------------------------------------------
		public string DatabaseName
		{
			get
			{
				return _databaseName;
			}
			private set
			{
				// Assigning the same value returns early, so a name still in use is not handed
				// back to the namer.
				if (_databaseName == value)
				{
					return;
				}
				
				// The old name goes back to the namer before the new one is stored, so Clear
				// releases the current name by assigning null.
				if (!string.IsNullOrWhiteSpace(_databaseName))
				{
					_databaseNamer.FreeName(_databaseName);
				}
				
				_databaseName = value;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public string InternalDatabaseName
		{
			get
			{
				return InternalNameOf(DatabaseName);
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public string FileSystemFileName { get; set; }
		public string ServerFileName { get; set; }
		
		//----------------------------------------------------------------------------------------------------
		public string PathToFile
		{
			get
			{
				// An explicitly set path wins; otherwise the folder depends on IsMappedFile, so
				// the result can change when ParseName re-evaluates that flag.
				if (!string.IsNullOrWhiteSpace(_pathToFile))
				{
					return _pathToFile;
				}
				
				// Our default location is the standard (non-mapped) one.
				if (IsMappedFile)
				{
					return _locationManager.GetLocation("BarTender", "Data Builder Mapped Databases");
				}
				
				return _locationManager.GetLocation("BarTender", "Data Builder Databases");
			}
			set
			{
				// Blank values are ignored, so the setter cannot clear a path; Clear resets the
				// field directly.
				if (!string.IsNullOrWhiteSpace(value))
				{
					_pathToFile = value;
				}
			}
		}

		// Keep the original name around for comparison purposes.
		//--------------------------------------------------------------------
		public string OriginalDatabaseName { get; private set; }
		public string OriginalFileSystemFileName { get; private set; }
					
		//----------------------------------------------------------------------------------------------------
		public bool IsMappedFile { get; private set; }

		//----------------------------------------------------------------------------------------------------
		public string MappedFileLocation
		{
			get
			{
				if (!string.IsNullOrWhiteSpace(_mappedLocation))
				{
					return _mappedLocation;
				}

				_mappedLocation = _locationManager.GetLocation("BarTender", "Data Builder Mapped Databases");
				
				return _mappedLocation;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool IsNew { get; set; }
		
		//----------------------------------------------------------------------------------------------------
		public bool DatabaseNameChanged
		{
			get
			{
				// Example: take a location that is not new, named Orders. Re-parsing it as SALES
				// compares Orders with SALES ignoring case and reports true, while re-parsing it
				// as ORDERS reports false.
				return !IsNew && 
						!string.IsNullOrWhiteSpace(OriginalDatabaseName) && 
						string.Compare(OriginalDatabaseName, DatabaseName, true) != 0;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool IsEmbeddedDatabase { get; set; } = false;
		
		//----------------------------------------------------------------------------------------------------
		public DataBuilderDatabaseLocation(string fileOrDatabaseName, bool isNew = false)
		{
			// ParseName sets IsNew from its own argument, which defaults to false, so assigning
			// IsNew before this call would be overwritten.
			ParseName(fileOrDatabaseName);

			// This Should be specified AFTER the above ParseName call.
			IsNew = isNew;
		}
		
		//----------------------------------------------------------------------------------------------------
		public static DataBuilderDatabaseLocation CreateNewDatabaseLocation()
		{
			// The location is marked new, so DatabaseNameChanged stays false for it until IsNew is
			// cleared.
			return new DataBuilderDatabaseLocation(_databaseNamer.NextName(), true);
		}
		
		//----------------------------------------------------------------------------------------------------
		public static void FreeDatabaseMonikerName(string name)
		{
			if (string.IsNullOrWhiteSpace(name))
			{
				return;
			}
			
			_databaseNamer.FreeName(name);
		}
		
		//----------------------------------------------------------------------------------------------------
		public static bool IsInternalName(string databaseName)
		{
			// The prefix test is case-sensitive, and null gives false.
			return databaseName?.StartsWith(DatabaseNamePrefix) ?? false;
		}
		
		//----------------------------------------------------------------------------------------------------
		public static string InternalNameOf(string databaseName)
		{
			// Example: Orders becomes DBldr#Orders, while a blank name or one that already carries
			// the prefix is returned unchanged, so the prefix is never doubled.
			if (string.IsNullOrWhiteSpace(databaseName) || databaseName.StartsWith(DatabaseNamePrefix))
			{
				return databaseName;
			}
			
			return DatabaseNamePrefix + databaseName;
		}
		
		//----------------------------------------------------------------------------------------------------
		public static string ExternalNameOf(string databaseName)
		{
			if (!IsInternalName(databaseName))
			{
				return databaseName;
			}

			// Example: DBldr#Orders becomes Orders, and names without the prefix pass through.
			return databaseName.Remove(0, DatabaseNamePrefix.Length);
		}

		//----------------------------------------------------------------------------------------------------
		public void Clear()
		{
			// IsMappedFile and IsNew are not reset here.
			DatabaseName = null;
			ServerFileName = null;
			FileSystemFileName = null;
			
			_pathToFile = null;
		}

		//----------------------------------------------------------------------------------------------------
		public bool ParseName(string fileOrDatabaseName, bool isNew = false, bool maintainState = true)
		{
			// The snapshot is taken before Clear, so the Original properties hold the values from
			// before this call, not the input being parsed.
			if (maintainState)
			{
				SaveState();
			}
			
			Clear();
			
			IsNew = isNew;
			
			if (string.IsNullOrWhiteSpace(fileOrDatabaseName))
			{
				// Restore our previous settings.
				if (maintainState)
				{
					RestoreState();
				}

				return false;
			}
			
			// Input without any directory separator is taken as a bare database name and is never
			// treated as mapped.
			if (!fileOrDatabaseName.Contains(System.IO.Path.DirectorySeparatorChar) && 
				!fileOrDatabaseName.Contains(System.IO.Path.AltDirectorySeparatorChar))
			{
				DatabaseName = fileOrDatabaseName;
				IsMappedFile = false;
				return true;
			}
			
			// Example: C:\Data\Orders.btdb gives DatabaseName Orders and keeps the full path as
			// FileSystemFileName. A path under the mapped folder whose stem ends in _mapped also
			// sets IsMappedFile.
			if (System.IO.Path.HasExtension(fileOrDatabaseName))
			{
				string simpleName = System.IO.Path.GetFileNameWithoutExtension(fileOrDatabaseName);

				if (!string.IsNullOrWhiteSpace(simpleName))
				{
					DatabaseName = simpleName;
					FileSystemFileName = fileOrDatabaseName;
					IsMappedFile = IsMappedName(fileOrDatabaseName);

					return true;
				}
			}
			else
			{
				// Just in case it is just a valid path to our d.b. location.
				_pathToFile = fileOrDatabaseName;
			}
			
			// Restore our previous settings.
			if (maintainState)
			{
				RestoreState();
			}

			return false;
		}
		
		//----------------------------------------------------------------------------------------------------
		public string GetBackupFileName()
		{
			if (string.IsNullOrWhiteSpace(FileSystemFileName))
			{
				return null;
			}
			
			string simpleName = System.IO.Path.GetFileNameWithoutExtension(FileSystemFileName);
				
			if (string.IsNullOrWhiteSpace(simpleName))
			{
				return null;
			}
			
			// Example: for Orders.btdb the result is PathToFile, a backslash, Orders_backup_, then
			// the local time as month-day-year_hour_minute_second, then .btdb. Calls made in
			// different seconds therefore get different names.
			return PathToFile + "\\" + simpleName + BackupPostfix + DateTime.Now.ToString("_MM-dd-yyyy_HH_mm_ss")
				+ FileExtension;
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool IsMappedName(string fileName)
		{
			if (string.IsNullOrWhiteSpace(fileName))
			{
				return false;
			}
			
			// Both sides are lowercased, so the folder prefix and the _mapped suffix match without
			// regard to case.
			string mappedLoc = MappedFileLocation.ToLower();
			
			if (!fileName.ToLower().StartsWith(mappedLoc))
			{
				return false;
			}
			
			string simpleName = System.IO.Path.GetFileNameWithoutExtension(fileName);
				
			if (string.IsNullOrWhiteSpace(simpleName))
			{
				return false;
			}
			
			simpleName = simpleName.ToLower();
			
			return simpleName.EndsWith(MappedPostfix);
		}

		//----------------------------------------------------------------------------------------------------
		public bool IsMappedVersionOfMe(string fileName)
		{
			if (string.IsNullOrWhiteSpace(fileName) || string.IsNullOrWhiteSpace(FileSystemFileName))
			{
				return false;
			}
			
			// The mapped name is rebuilt from this location's own file and compared ignoring case,
			// so the argument must be a full path in the mapped folder.
			return string.Compare(CreateMappedFileName(FileSystemFileName), fileName, true) == 0;
		}
		
		//----------------------------------------------------------------------------------------------------
		public string CreateMappedFileName(string fileName)
		{
			// If the argument has no usable stem, the database name is used instead; with neither,
			// null is returned after an assert.
			string simpleName = System.IO.Path.GetFileNameWithoutExtension(fileName);

			if (string.IsNullOrWhiteSpace(simpleName))
			{
				simpleName = DatabaseName;
			}

			if (string.IsNullOrWhiteSpace(simpleName))
			{
				_logger.Assert(false, "Cannot create Mapped File Name");
				return null;
			}
			
			return MappedFileLocation + "\\" + simpleName + MappedPostfix + FileExtension;
		}

		//----------------------------------------------------------------------------------------------------
		private void RestoreState()
		{
			DatabaseName = OriginalDatabaseName;
			// Clear freed the name; it is taken again so that the namer does not hand it out twice.
			_databaseNamer.ReserveName(OriginalDatabaseName);
			FileSystemFileName = OriginalFileSystemFileName;

			_pathToFile = _oldPathToFile;
		}
		
		//----------------------------------------------------------------------------------------------------
		private void SaveState()
		{
			OriginalDatabaseName = DatabaseName;
			OriginalFileSystemFileName = FileSystemFileName;

			_oldPathToFile = _pathToFile;
		}

		//----------------------------------------------------------------------------------------------------
		public object Clone()
		{
			// MemberwiseClone makes a shallow copy that holds the same name and path strings. A
			// later Clear or rename on either copy frees that name in the shared namer while the
			// other copy still carries it.
			return MemberwiseClone();
		}
		
		//----------------------------------------------------------------------------------------------------
		public DataBuilderDatabaseLocation Copy()
		{
			return Clone() as DataBuilderDatabaseLocation;
		}
	}
}
