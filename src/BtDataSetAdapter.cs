using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

using Seagull.Framework.Logging;
using Seagull.Framework.Extensions;

using Seagull.Data.DataBuilder.SqlServer;

namespace Seagull.Data.DataBuilder
{
	/// <summary>
	/// Wrapper class for <see cref="BtDataSet"/> to perform operations on the underlying dataset.
	/// </summary>
	/// <example>Retrieve BarTender version for current .tdb file.
	/// <code>string retVal, tb;
	/// if (DataBuilderService.Instance.CurrentDataSetAdapter != null)
	/// {
	///     retVal = DataBuilderService.Instance.CurrentDataSetAdapter.GetDatabaseProperty(BtDataSet.SchemaVersionPropertyName) as string;
	///     if (retVal != null)
	///         tb = string.Format("Schema Version {0}", retVal);  
	/// }</code></example>
	public class BtDataSetAdapter : IDisposable
	{
		#region class variables
		/// <summary>
		/// User Interface helper string
		/// </summary>
		public static readonly string IdColumnName = "ID";
		/// <summary>
		/// User Interface helper string
		/// </summary>
		public static readonly string CategoryColumnName = "Category";
		/// <summary>
		/// User Interface helper string
		/// </summary>
		public static readonly string TagsColumnName = "Tags";
		/// <summary>
		/// User Interface helper string
		/// </summary>
		public static readonly string CommentsColumnName = "Comments";
		/// <summary>
		/// User Interface helper string
		/// </summary>
		public static readonly string TextColumnName = "TextString";
		/// <summary>
		/// User Interface helper string
		/// </summary>
		public static readonly string PictureColumnName = "Picture";
		/// <summary>
		/// Delimiter used to separate individual tags in the database.
		/// </summary>
		public static readonly string TagsDelimiter = "|";

		/// <summary>
		/// Logging
		/// </summary>
		private static readonly Log _logger = new Log();

		private BtDataSet _dataSet;
		private bool _loadingFromDatabase;
		private bool _loadingFromOtherBtDataSet;
		private bool _isDisposed;

		/// <summary>
		/// Tracks load and change state of the tables
		/// </summary>
		private DbTableStateCurator _tableStateCurator = new DbTableStateCurator();
		#endregion

		#region public properties
		/// <summary>
		/// The underlying <see cref="BtDataSet"/>
		/// </summary>
		public BtDataSet DataSource => _dataSet;

		/// <summary>
		/// Indicates the data set holds no data
		/// </summary>
		public bool IsDataSourceEmpty => !_dataSet.HasData;

		/// <summary>
		/// Indicates the data set or table states have unsaved changes
		/// </summary>
		public bool IsDataSourceModified => _dataSet.HasChanges() | _tableStateCurator.HasStateChanges();

		/// <summary>
		/// Indicates the internal schema tables have been loaded
		/// </summary>
		public bool IsSchemaLoaded
		{
			get
			{
				// Fewer than three entries means the three property tables cannot all be tracked
				// yet.
				if (_tableStateCurator.Count < 3)
					return false;

				return _tableStateCurator.IsLoaded(BtDataSet.BtColumnPropertiesTableName) &&
					_tableStateCurator.IsLoaded(BtDataSet.BtTablePropertiesTableName) &&
					_tableStateCurator.IsLoaded(BtDataSet.BtDatabasePropertiesTableName);
			}
		}

		/// <summary>
		/// Indicates all tables have been loaded
		/// </summary>
		public bool IsLoaded => _tableStateCurator.AllLoaded;
		#endregion

		#region public methods
		/// <summary>
		/// COnstructor
		/// </summary>
		/// <param name="dataSet">An <see cref="BtDataSet"/>.</param>
		public BtDataSetAdapter(BtDataSet dataSet)
		{
			_dataSet = dataSet;
			if (_dataSet == null)
				return;

			_dataSet.Tables.CollectionChanged += OnTablesCollectionChanged;
		}


		/// <summary>
		/// Empties dataset, leaving only BarTender tables
		/// </summary>
		/// <param name="dataSet">An <see cref="BtDataSet"/></param>
		public static void ClearDataSet(BtDataSet dataSet)
		{
			if (dataSet == null)
				return;

			List<DataTable> tablesToRemove = new List<DataTable>();
			foreach (DataTable dt in dataSet.Tables)
			{
				// Schema tables are kept so the property structure survives; every other table is
				// removed and all rows are then committed away.
				if (BtDataSet.IsSchemaTable(dt.TableName))
					continue; 
				else
					tablesToRemove.Add(dt);
			}
			tablesToRemove.ForEach(t =>
				dataSet.Tables.Remove(t));
			dataSet.Clear();
			dataSet.AcceptChanges();
		}

		/// <summary>
		/// Copies all properties from a <see cref="DataColumn"/>, except relation.
		/// </summary>
		/// <param name="column">A <see cref="DataColumn"/> for copying.</param>
		/// <returns>The <see cref="DataColumn"/> created.</returns>
		public static DataColumn CopyDataColumn(DataColumn column)
		{
			return new DataColumn(column.ColumnName, column.DataType, column.Expression, column.ColumnMapping)
			{
				AllowDBNull = column.AllowDBNull,
				AutoIncrement = column.AutoIncrement,
				AutoIncrementSeed = column.AutoIncrementSeed,
				AutoIncrementStep = column.AutoIncrementStep,
				DefaultValue = column.DefaultValue,
				MaxLength = column.MaxLength,
				Unique = column.Unique
			};
		}

		/// <summary>
		/// Indicates if a destination <see cref="DataColumn"/> is more restrictive than a source, thereby
		/// indicating possible contents exceeds what the destination column can represent.
		/// </summary>
		/// <param name="source">Source Type.</param>
		/// <param name="destination">Destination Type.</param>
		/// <returns>True if destination type is more restrictive, possible truncation of data will occur,
		/// False otherwise</returns>
		public static bool IsDataTypeMoreRestrictive(Type source, Type destination)
		{
			// Widening conversions are not restrictive: any type to string or byte[], and byte or
			// int to decimal or double. Every other pairing counts as restrictive, including long
			// to decimal.
			if ((destination == source) ||
				(destination == typeof(string)) ||
				(destination == typeof(byte[])))
				return false;

			if (source == typeof(byte) ||
				source == typeof(int))
			{
				if ((destination == typeof(decimal)) ||
					(destination == typeof(double)))
					return false;
			}
			return true;
		}

		/// <summary>
		/// Checks whether a table's data has been loaded
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <returns>True if loaded, False otherwise</returns>
		public bool IsTableLoaded(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "invalid table name");
				return false;
			}
			return _tableStateCurator.IsLoaded(tableName);
		}

		/// <summary>
		/// Checks DataSet for a table
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <returns>True if found, False otherwise</returns>
		public bool ContainsTable(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "invalid table name");
				return false;
			}
			return _dataSet.Tables.Contains(tableName);
		}

		/// <summary>
		/// Adds a new DataTable to the DataSet
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <param name="isForControl">Component level usage</param>
		/// <param name="tableType">User table type, indicates it is not internal, user USE ONLY</param>
		/// <returns></returns>
		public DataTable CreateTable(string tableName, bool isForControl = false, TableUsageTypes? tableType = null)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "invalid table name");
				return null;
			}
			if (_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table exists");
				return null;
			}
			DataTable retVal = null;
			if (tableType != null)
			{
				switch (tableType)
				{
					case TableUsageTypes.Picture:
						retVal = CreateImageTable(tableName);
						break;
					case TableUsageTypes.TextStrings:
					case TableUsageTypes.TextTranslations:
						retVal = CreateTextTable(tableName);
						break;
					case TableUsageTypes.User:
					default:
						retVal = new DataTable(tableName);
						_dataSet.Tables.Add(retVal);
						break;
				}
			}
			else
			{
				retVal = new DataTable(tableName);
				_dataSet.Tables.Add(retVal);
			}

			if (isForControl)
				SetTableProperty(tableName, BtDataSet.TableIsControlColumn, true);

			if (tableType != null)
				SetTableProperty(tableName, BtDataSet.TableUsageTypeColumn, tableType);
			else
				SetTableProperty(tableName, BtDataSet.TableUsageTypeColumn, TableUsageTypes.User);

			return retVal;
		}

		/// <summary>
		/// Retrieves a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <returns><see cref="DataTable"/> or null if it isn't found.</returns>
		public DataTable GetTable(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "invalid table name");
				return null;
			}
			if (!_dataSet.Tables.Contains(tableName))
				return null;

			return _dataSet.Tables[tableName];
		}

		/// <summary>
		/// Deletes a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="trackStateChange">Property and content change.</param>
		/// <returns>True if deleted, false otherwise.</returns>
		public bool RemoveTable(string tableName, bool trackStateChange = true)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "invalid table name");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
				return false;

			if (trackStateChange)
				_tableStateCurator.MarkDeleted(tableName);

			_dataSet.Tables.Remove(tableName);
			_dataSet.AcceptChanges();
			return true;
		}

		/// <summary>
		/// Renames a <see cref="DataTable"/>
		/// </summary>
		/// <param name="oldName">Current name.</param>
		/// <param name="newName">New name</param>
		/// <returns></returns>
		public bool RenameTable(string oldName, string newName)
		{
			if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (oldName == newName)
				return true;
			if (!_dataSet.Tables.Contains(oldName))
				return false;
			if (_dataSet.Tables.Contains(newName))
				return false;

			try
			{
				DataTable table = _dataSet.Tables[oldName];
				if (table == null)
					return false;

				// The table property row and column property rows are keyed by name and are not
				// renamed by the DataTable itself, so they are updated by hand below. The old name
				// is used for the lookups because those rows still hold it.
				table.TableName = newName; // assumes and handles necessary updates to SchemaTables

				_tableStateCurator.MarkRenamed(oldName, newName);
				_tableStateCurator.MarkSchemaChanged(table.TableName);

				// get the table property
				DataRow row = _dataSet._BARTENDER_TableProperties.Rows.Find(oldName);
				if (row != null)
					row[BtDataSet.TableNameColumn] = newName;

				// retrieve the list of column properties to update
				DataRow[] cols = _dataSet._BARTENDER_ColumnProperties.Select(string.Format("{0} = '{1}'",
					BtDataSet.TableNameColumn, oldName.Replace("'", "''")));
				if (cols == null || cols.Length == 0)
					return true;

				foreach (DataRow r in cols)
					r[BtDataSet.TableNameColumn] = newName;

				return true;
			}
			catch (Exception e)
			{
				_logger.Error(e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}
		}

		/// <summary>
		/// Indicates table is used internally by control
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <returns>True if reserved, False otherwise</returns>
		public bool IsSchemaTable(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
				return false;

			return (string.Compare(_dataSet._BARTENDER_TableProperties.TableName, tableName, true) == 0 ||
					string.Compare(_dataSet._BARTENDER_ColumnProperties.TableName, tableName, true) == 0);
		}

		/// <summary>
		/// Indicates table is used internally by control
		/// </summary>
		/// <param name="table">Table Object</param>
		/// <returns>True if reserved, False otherwise</returns>
		public bool IsSchemaTable(DataTable table)
		{
			if (table == null)
				return false;

			return BtDataSet.IsSchemaTable(table.TableName);
		}

		/// <summary>
		/// Checks if table has any content rows
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <returns>True if content rows exist, False otherwise</returns>
		public bool TableHasData(string tableName)
		{
			return TableRowCount(tableName) > 0;
		}

		/// <summary>
		/// Retrieves the number of content rows in a table
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <returns>Row Count, or zero</returns>
		public int TableRowCount(string tableName)
		{
			if (!ContainsTable(tableName))
				return 0;

			return _dataSet.Tables[tableName].Rows.Count;
		}

		/// <summary>
		/// Iterates over DataTables in DataSet and returns the first
		/// one that is not used internally by the controls
		/// </summary>
		/// <returns>DataTable</returns>
		public DataTable FirstNonSchemaTable()
		{
			if (_dataSet.Tables.Count == 0)
				return null;

			foreach (DataTable table in _dataSet.Tables)
				if (!IsSchemaTable(table))
					return table;

			return null;
		}

		/// <summary>
		/// Used to indicate a new DataSet should not be marked as having unsaved changes
		/// </summary>
		public void MarkNewDataSetAsUnchanged()
		{
			_dataSet.AcceptChanges();
			_tableStateCurator.ClearStateChanges();
		}

		/// <summary>
		/// Determine if a <see cref="DataColumn"/> contains any content data.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="testForBlankString">
		/// Indicates whether to check for a blank string and consider as empty.
		/// </param>
		/// <returns>True if column exists and has data, false otherwise.</returns>
		public bool ColumnHasData(string tableName, string columnName, bool testForBlankString)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			DataTable table = GetTable(tableName);
			if (table == null || table.Rows == null || !table.Columns.Contains(columnName) || table.Rows.Count == 0)
				return false;

			int ordinal = table.Columns[columnName].Ordinal;
			try
			{
				foreach (DataRow row in table.Rows)
				{
					if (row.RowState.HasFlag(DataRowState.Deleted))
						continue;
					if (row.IsNull(ordinal))
						continue;

					if (!testForBlankString)
						return true;
					else if (!string.IsNullOrWhiteSpace(row[ordinal].ToString()))
						return true;
				}
			}
			catch
			{
				// ignore
			}

			return false;
		}

		/// <summary>
		/// Creates a new <see cref="DataColumn"/> within a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="properties">The name of the data table (<see cref="string"/>) and column properties.</param>
		/// <returns>The newly created <see cref="DataColumn"/>.</returns>
		public DataColumn CreateColumn(BtColumnProperties properties)
		{
			if (string.IsNullOrWhiteSpace(properties.TableName) || string.IsNullOrWhiteSpace(properties.ColumnName))
			{
				_logger.Assert(false, "invalid parameter");
				return null;
			}
			if (!_dataSet.Tables.Contains(properties.TableName))
			{
				_logger.Assert(false, "table does not exist");
				return null;
			}
			DataTable parent = _dataSet.Tables[properties.TableName];
			if (parent == null)
				return null;

			if (parent.Columns.Contains(properties.ColumnName))
				return parent.Columns[properties.ColumnName];

			// New string columns get the default store width rather than an unlimited length.
			DataColumn column = new DataColumn(properties.ColumnName, properties.FieldTypeToDataType());
			if (column.DataType == typeof(string))
				column.MaxLength = SqlDatabase.DefaultStringColumnWidth;

			parent.Columns.Add(column);

			// Any existing property row for this table and column is overwritten, so a stale row
			// left by an earlier removal does not cause a duplicate-key failure.
			DataRow row = _dataSet._BARTENDER_ColumnProperties.Rows.Find(new object[]
			{
				properties.TableName,
				properties.ColumnName
			});
			if (row != null)
				row.ItemArray = properties.ToArray();
			else
				_dataSet._BARTENDER_ColumnProperties.Rows.Add(properties.ToArray());

			_tableStateCurator.MarkSchemaChanged(parent.TableName);
			return column;
		}

		/// <summary>
		/// Retrieves a <see cref="DataColumn"/> within a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <returns>The <see cref="DataColumn"/> if it exists, null otherwise.</returns>
		public DataColumn FindColumn(string tableName, string columnName)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return null;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return null;
			}
			DataTable parent = _dataSet.Tables[tableName];
			if (parent == null)
				return null;

			if (parent.Columns.Contains(columnName))
				return parent.Columns[columnName];

			return null;
		}

		/// <summary>
		/// Remove a <see cref="DataColumn"/> from the parent <see cref="DataTable"/>, and column properties if requested.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="DataColumn"/> - the column name.</param>
		/// <param name="removeProperties">Indicates whether to alter internal schema mapping table.</param>
		/// <returns>True if removed, false otherwise.</returns>
		public bool RemoveColumn(string tableName, string columnName, bool removeProperties)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			DataTable parent = _dataSet.Tables[tableName];
			if (parent == null)
				return false;

			if (!parent.Columns.Contains(columnName))
			{
				_logger.Assert(false, "Table does not contain column");
				return false;
			}

			// A column in the primary key cannot be removed, so it leaves the key first; unique
			// constraints on it are gathered and dropped before the removal for the same reason.
			if (GetColumnIsPrimaryKey(tableName, columnName))
				SetColumnPrimaryKeyState(tableName, columnName, false);

			DataColumn column = parent.Columns[columnName];
			List<Constraint> uniqueConstraints = new List<Constraint>();
		
			foreach (Constraint con in parent.Constraints)
			{
				if (!(con is UniqueConstraint uniqueConstraint))
					continue;
				if (uniqueConstraint.Columns.Contains(column))
					uniqueConstraints.Add(con);
			}
			// Constraints are removed after the loop because changing the constraint collection
			// while enumerating it would throw.
			uniqueConstraints.ForEach(rem =>
				parent.Constraints.Remove(rem));

			parent.Columns.Remove(column);

			// When the properties are kept the table is not marked as schema-changed here;
			// ConvertColumnType relies on this and marks the change itself.
			if (!removeProperties)
				return true;

			DataRow r = _dataSet._BARTENDER_ColumnProperties.Rows.Find(new object[]
			{
				tableName,
				columnName
			});
			if (r != null)
				_dataSet._BARTENDER_ColumnProperties.Rows.Remove(r);

			_tableStateCurator.MarkSchemaChanged(parent.TableName);
			return true;
		}

		/// <summary>
		/// Renames a <see cref="DataColumn"/> in a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="oldName">A <see cref="string"/> - the current column name.</param>
		/// <param name="newName">A <see cref="string"/> - the new column name.</param>
		/// <returns>True of renamed, false otherwise.</returns>
		public bool RenameColumn(string tableName, string oldName, string newName)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(oldName) ||
				string.IsNullOrWhiteSpace(newName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (oldName == newName)
				return true;
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			DataTable parent = _dataSet.Tables[tableName];
			if (parent == null)
				return false;

			if (!parent.Columns.Contains(oldName) || parent.Columns.Contains(newName))
				return false;

			parent.Columns[oldName].ColumnName = newName;

			// get the column property
			DataRow row = _dataSet._BARTENDER_ColumnProperties.Rows.Find(new object[]
			{
				tableName,
				oldName
			});
			if (row != null)
				row[BtDataSet.ColumnNameColumn] = newName;

			_tableStateCurator.MarkSchemaChanged(parent.TableName);
			return true;
		}

		/// <summary>
		/// Moves a <see cref="DataColumn"/> within a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="newOrdinal">A <see cref="int"/>  - the new column ordinal location.</param>
		/// <returns>True if moved, false otherwise.</returns>
		public bool MoveColumn(string tableName, string columnName, int newOrdinal)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			DataTable parent = _dataSet.Tables[tableName];
			if (parent == null)
				return false;

			if (!parent.Columns.Contains(columnName))
				return false;
			
			DataColumn column = parent.Columns[columnName];
			int ordinal = column.Ordinal;
			if (ordinal < 0)
				return false;

			// The requested position is the column's new ordinal, clamped to 0..Count-1: with 5
			// columns, moving ordinal 1 to 4 ends at ordinal 4.
			int tempOrdinal = Math.Min(Math.Max(0, newOrdinal), parent.Columns.Count - 1);
			if (tempOrdinal == ordinal)
				return false;

			column.SetOrdinal(tempOrdinal);
			_tableStateCurator.MarkSchemaChanged(parent.TableName);
			return true;
		}

		/// <summary>
		/// Clears the content data from a <see cref="DataTable"/>
		/// </summary>
		/// <param name="tableName">Table Name</param>
		public void ClearData(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName) || !ContainsTable(tableName))
			{
				_logger.Assert(false, "invalid parameter");
				return;
			}
			_dataSet.Tables[tableName].Clear();
			_tableStateCurator.MarkCleared(tableName);
		}

		/// <summary>
		/// Sets an auto-number column to valid values
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <param name="columnName">Column Name</param>
		/// <returns>True on success</returns>
		public bool InitializeAutoNumberColumn(string tableName, string columnName)
		{
			if (string.IsNullOrWhiteSpace(tableName) || !ContainsTable(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}

			if (!TableHasData(tableName))
				return true;

			DataTable table = GetTable(tableName);
			if (table == null)
			{
				_logger.Assert(false, "table not found");
				return false;
			}
			if (!table.Columns.Contains(columnName))
			{
				_logger.Assert(false, "column not found");
				return false;
			}

			try
			{
				DataColumn column = table.Columns[columnName];
				// Rows are numbered in their current order from the seed by the step: seed 1 and
				// step 2 over three rows gives 1, 3, 5. Rows marked deleted are included, and
				// SetField on such a row throws.
				long currentValue = column.AutoIncrementSeed;
				foreach (DataRow aRow in table.Rows)
				{
					aRow.SetField<long>(column, currentValue);
					currentValue += column.AutoIncrementStep;
				}
			}
			catch (Exception e)
			{
				_logger.Error(e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}

			return true;
		}

		/// <summary>
		/// Mark a data row for deletion
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <param name="keyColumnName">Search Key Column</param>
		/// <param name="keyValue">Search Key Value</param>
		/// <returns>True on success, False otherwise</returns>
		public bool MarkDataRowForDeletion(string tableName, string keyColumnName, string keyValue)
		{
			if (string.IsNullOrWhiteSpace(tableName) || !ContainsTable(tableName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}

			if (!TableHasData(tableName))
				return false;

			DataTable table = GetTable(tableName);
			if (table == null)
			{
				_logger.Assert(false, "table not found");
				return false;
			}
			try
			{
				// The key column name goes into the filter unquoted, while quotes in the value are
				// doubled. Only the first matching row is deleted, and finding no match still
				// returns true.
				DataRow[] rows = table.Select(string.Format("{0} = '{1}'", keyColumnName, keyValue?.Replace("'", "''")));
				if (rows == null || rows.Length == 0)
					return true;

				rows[0].Delete();
			}
			catch (Exception e)
			{
				_logger.Assert(false, e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}
			return true;
		}

		/// <summary>
		/// Mark data rows for deletion, or restore if deleted
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <param name="rowIndexes">Grid rows indexes</param>
		/// <param name="deleteFlag">Indicates whether to delete or restore</param>
		/// <returns></returns>
		public bool MarkDataRowsForDeletion(string tableName, int[] rowIndexes, bool deleteFlag)
		{
			if (string.IsNullOrWhiteSpace(tableName) || !ContainsTable(tableName) || rowIndexes == null)
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}

			if (!TableHasData(tableName))
				return false;

			DataTable table = GetTable(tableName);
			if (table == null)
			{
				_logger.Assert(false, "table not found");
				return false;
			}

			DataRow row = null;
			try
			{
				// Committing pending edits first means Delete drops newly added rows at once
				// instead of leaving them detached, so the grid indexes stay consistent while the
				// loop runs.
				if (deleteFlag) // force delete if required
					table.AcceptChanges();

				for (int i = 0; i < rowIndexes.Length; i++)
				{
					int currentIndex = rowIndexes[i];
					row = table.Rows[currentIndex];
					if (row == null)
						return false;

					if (deleteFlag)
						row.Delete();
					else if (row.RowState.HasFlag(DataRowState.Deleted))
						row.RejectChanges();
				}
			}
			catch (Exception e)
			{
				// On failure only the last row touched is restored; rows deleted earlier in the
				// loop stay deleted.
				if (deleteFlag)
					row?.RejectChanges();

				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}
			return true;
		}

		/// <summary>
		/// Merge an in-memory table into the existing table
		/// </summary>
		/// <param name="inputTable">Data to merge</param>
		/// <returns>True on success, False otherwise</returns>
		public bool MergeTable(DataTable inputTable)
		{
			if (inputTable == null || string.IsNullOrWhiteSpace(inputTable.TableName) ||
				!_dataSet.Tables.Contains(inputTable.TableName))
			{
				_logger.Assert(false, "Invalid Input Table");
				return false;
			}
			_dataSet.Tables[inputTable.TableName].Merge(inputTable);
			return true;
		}

		/// <summary>
		/// Imports a DataRow from another table
		/// </summary>
		/// <param name="table">Destination table</param>
		/// <param name="inboundRow">Source Row</param>
		/// <returns>True on success, False otherwise</returns>
		public bool ImportRow(DataTable table, DataRow inboundRow)
		{
			if (table == null || inboundRow == null)
			{
				_logger.Assert(false, "Invalid Table or Row");
				return false;
			}

			table.ImportRow(inboundRow);
			return true;
		}

		#endregion

		#region private methods

		/// <summary>
		/// Utility method to ensure all references to DataTables are accompanied by a
		/// relevant SchemaTables record.  This is the safest way to ensure necessary
		/// association after unknown modifications to a DataTable reference.
		/// </summary>
		/// <param name="table"></param>
		/// <param name="isForControl"></param>
		/// <returns></returns>
		private bool AddExistingTable(DataTable table, bool isForControl)
		{
			if (table == null)
			{
				_logger.Assert(false, "null DataTable");
				return false;
			}

			if (_dataSet.Tables.Contains(table.TableName))
			{
				_logger.Assert(string.Format("DataSet contains a table named: {0}", table.TableName));
				return false;
			}

			_dataSet.Tables.Add(table);
			bool success = _dataSet.Tables.Contains(table.TableName);

			if (isForControl & success)
					SetTableProperty(table.TableName, BtDataSet.TableIsControlColumn, true);

			return success;
		}

		/// <summary>
		/// Changes an internal DataColumn value type by copying table contents.
		/// </summary>
		/// <param name="source">Source <see cref="DataTable"/></param>
		/// <param name="columnName">Column whose type is being changed</param>
		/// <param name="columnType">Future type</param>
		/// <param name="isAutoNumber">Auto-numbered column will typically set unique constraint.</param>
		/// <returns></returns>
		private DataTable CopyTableWithNewColumnType(DataTable source, string columnName, Type columnType, bool isAutoNumber)
		{
			// Clone copies the schema but no rows. Max length, default value, null rule, key
			// membership and uniqueness are relaxed first, because the type change and the
			// re-imported values could break them.
			DataTable destination = source.Clone();

			DataColumn column = destination.Columns[columnName];
			int ordinal = destination.Columns.IndexOf(columnName);

			if (column.DataType == typeof(string) && column.MaxLength != -1)
				column.MaxLength = -1;

			object currentDefaultValue = column.DefaultValue;
			column.DefaultValue = DBNull.Value;
			column.AllowDBNull = true;

			if (destination.PrimaryKey != null && destination.PrimaryKey.Contains(column))
			{
				List<DataColumn> tempPrimaryKeyList = new List<DataColumn>(destination.PrimaryKey);
				tempPrimaryKeyList.Remove(column);
				destination.PrimaryKey = tempPrimaryKeyList.ToArray();
			}

			column.Unique = false;

			// Setting DataType only succeeds on an empty column, which the clone always is. The
			// old default is then reapplied if it still converts to the new type, and otherwise
			// dropped.
			column.DataType = columnType;
			try
			{
				column.DefaultValue = currentDefaultValue;
			}
			catch
			{
				column.DefaultValue = DBNull.Value;
			}

			try
			{
				column.AutoIncrement = isAutoNumber;
				for (int n = 0; n < source.Rows.Count; n++)
				{
					DataRow row = source.Rows[n];
					long? autoValue = null;
					try
					{
						if (isAutoNumber)
						{
							// Auto numbers follow the source row position: seed 10 and step 5 give
							// 10, 15, 20 for rows 0, 1 and 2.
							autoValue = column.AutoIncrementSeed + (n * column.AutoIncrementStep);
							ImportFields(destination, row, columnType, ordinal, autoValue);
						}
						else // <- error most likely results here
							destination.ImportRow(row);
					}
					catch (ArgumentException)
					{
						// because of change in field type, error occurred with this ImportRow command, try manual version
						if (isAutoNumber)
							autoValue = column.AutoIncrementSeed + (n * column.AutoIncrementStep);

						ImportFields(destination, row, columnType, ordinal, autoValue);
					}
				}

				// Uniqueness for an auto-number column is restored only after every row is in
				// place, so the constraint is checked once against the full set.
				if (isAutoNumber)
					column.Unique = true;

				destination.AcceptChanges();

			}
			catch (Exception e)
			{
				_logger.Assert(false, e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}

			return destination;
		}

		/// <summary>
		/// Sets references for a manual import of a row when a column definition has changed and the
		/// source row and our proposed destination row do not agree in number or name of columns
		/// </summary>
		/// <param name="dtClone">Destination <see cref="DataTable"/></param>
		/// <param name="row">Source <see cref="DataRow"/></param>
		/// <param name="columnType">Future type of <see cref="DataColumn"/></param>
		/// <param name="columnIndex">Index of <see cref="DataColumn"/> having new type</param>
		/// <param name="autoValue">Autonumber</param>
		private void ImportFields(DataTable dtClone, DataRow row, Type columnType, int columnIndex, long? autoValue)
		{
			try
			{
				DataRow newRow = dtClone.NewRow();
				for (int index = 0; index < dtClone.Columns.Count; index++)
				{
					// Fields are copied by position, which assumes the clone keeps the same column
					// order as the source row.
					if (index != columnIndex)
						newRow.SetField<object>(index, row.ItemArray[index]);
					else if (autoValue != null)
						newRow.SetField(index, autoValue.Value);
					else
						newRow.SetField<object>(index, columnType.IsValueType ? Activator.CreateInstance(columnType) : null);
				}
				dtClone.Rows.Add(newRow);
			}
			catch (Exception e)
			{
				_logger.Assert(false, e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}
		}
		#endregion

		#region IDisposable implementation
		/// <summary>
		/// Disposal method
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Finalizer
		/// </summary>
		~BtDataSetAdapter()
		{
			Dispose(false);
		}

		/// <summary>
		/// Disposal implementation
		/// </summary>
		/// <param name="canDisposeManaged">Indicates managed resources can be disposed</param>
		protected virtual void Dispose(bool canDisposeManaged)
		{
			if (_isDisposed)
				return;

			if (canDisposeManaged)
			{
				if (_dataSet != null)
				{
					// Unhooking the handler stops the data set from keeping this adapter alive and
					// calling into it after disposal.
					_dataSet.Tables.CollectionChanged -= OnTablesCollectionChanged;
					_dataSet = null;
				}
			}

			//  set the flag
			_isDisposed = true;
		}
		#endregion

		#region IO operations, _dataSet save/restore
		/// <summary>
		/// Loads all content from the open data source
		/// </summary>
		/// <param name="serializer">Database Data Provider</param>
		/// <returns>True on success, False otherwise</returns>
		public bool Load(IDataBuilderDatabaseSerializer serializer)
		{
			if (serializer == null)
			{
				_logger.Assert(false, "Invalid parameter");
				return false;
			}

			bool retVal = false;
			try
			{
				// The curator is reset before loading so that no table states from the previous
				// source remain.
				_tableStateCurator.Clear();
				_loadingFromDatabase = true;
				retVal = serializer.Load(_dataSet);
				if (!retVal)
					return false;

				// A source without the table types column is flagged as changed so the next store
				// writes the upgraded table-properties schema.
				if (!_dataSet.HadTableTypesColumn)
					_tableStateCurator.MarkSchemaChanged(BtDataSet.BtTablePropertiesTableName);

				_dataSet.FixStringColumnWidths();

				// Schema tables are only marked loaded. User tables also get a curator entry, and
				// translation tables get language captions. Unlike LoadSchema, this marks user
				// tables as loaded.
				foreach (DataTable dt in _dataSet.Tables)
				{
					if (BtDataSet.IsSchemaTable(dt.TableName))
						_tableStateCurator.MarkLoaded(dt.TableName);
					else
					{
						if (GetTableUsageType(dt.TableName) == TableUsageTypes.TextTranslations)
							LoadLanguageDisplayNames(dt);

						_tableStateCurator.AddEntry(dt.TableName);
						_tableStateCurator.MarkLoaded(dt.TableName);
					}
				}
			}
			finally
			{
				_loadingFromDatabase = false;
			}

			return retVal;
		}

		/// <summary>
		/// Loads only required internal table infrastructure from open data source
		/// </summary>
		/// <param name="serializer">Database Data Provider</param>
		/// <returns>True on success, False otherwise</returns>
		public bool LoadSchema(IDataBuilderDatabaseSerializer serializer)
		{
			if (serializer == null)
			{
				_logger.Assert(false, "Invalid parameter");
				return false;
			}

			bool retVal = false;
			try
			{
				_tableStateCurator.Clear();
				_loadingFromDatabase = true;
				retVal = serializer.LoadSchema(_dataSet);
				if (!retVal)
					return false;

				if (!_dataSet.HadTableTypesColumn)
					_tableStateCurator.MarkSchemaChanged(BtDataSet.BtTablePropertiesTableName);

				_dataSet.FixStringColumnWidths();

				foreach (DataTable dt in _dataSet.Tables)
				{
					if (BtDataSet.IsSchemaTable(dt.TableName))
						_tableStateCurator.MarkLoaded(dt.TableName);
					else
					{
						if (GetTableUsageType(dt.TableName) == TableUsageTypes.TextTranslations)
							LoadLanguageDisplayNames(dt);
							
						_tableStateCurator.AddEntry(dt.TableName);
					}
				}
			}
			finally
			{
				_loadingFromDatabase = false;
			}

			return retVal;
		}

		/// <summary>
		/// Load a single table from the open data source
		/// </summary>
		/// <param name="serializer">Database data provider</param>
		/// <param name="tableName">Database table name</param>
		/// <returns>True on success, False otherwise</returns>
		public bool LoadTableData(IDataBuilderDatabaseSerializer serializer, string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "Invalid Parameter");
				return false;
			}

			// Already loaded tables are skipped, which stops a second merge from duplicating rows.
			if (_tableStateCurator.IsLoaded(tableName))
				return true;

			DataTable dt = serializer.LoadTableData(tableName);
			if (dt == null)
				return false;

			// The modified state is read before the merge so that bringing in stored data does not
			// count as an unsaved change.
			bool dataWasModified = IsDataSourceModified;
			foreach (DataColumn column in dt.Columns)
				if (column.DataType == typeof(string))
					column.MaxLength = column.MaxLength > SqlDatabase.MaxStringColumnWidth ? -1 : column.MaxLength;

			if (GetTableUsageType(tableName) == TableUsageTypes.TextTranslations)
				LoadLanguageDisplayNames(dt);

			_tableStateCurator.MarkLoaded(tableName);

			if (_dataSet.Tables.Contains(tableName))
				_dataSet.Tables[tableName].Merge(dt);
			else
				_dataSet.Tables.Add(dt);

			if (!dataWasModified)
				MarkNewDataSetAsUnchanged();

			return true;
		}

		/// <summary>
		/// Saves content to an open data source.
		/// </summary>
		/// <param name="serializer">Database Data Provider</param>
		/// <returns>True on success, False otherwise.</returns>
		public bool Store(IDataBuilderDatabaseSerializer serializer)
		{
			if (serializer == null)
				return false;

			if (!string.IsNullOrWhiteSpace(serializer.FileSystemFileName))
				SetDatabaseFileSystemFileName(serializer.FileSystemFileName);
			// The file name and schema version are written before AcceptChanges, so they are
			// committed along with everything else.
			SetDatabaseSchemaVersion(BtDataSet.CurrentSchemaVersion);

			// perform the operation
			bool retVal = serializer.Store(_dataSet, _tableStateCurator);

			// Only a store that succeeded commits the changes and cleans the state collector to
			// avoid another save; after a failed one the edits stay unsaved.
			if (retVal)
			{
				_dataSet.AcceptChanges();
				_tableStateCurator.ClearStateChanges();
			}

			return retVal;
		}

		/// <summary>
		/// Returns DataBuilderComponent's unsaved changes indicator that is not
		/// available to assembly
		/// </summary>
		public void RestoreModifiedState()
		{
			try
			{
				// Marking the first table-properties row as modified makes HasChanges report true
				// again. An empty table throws here, and that is swallowed.
				_dataSet._BARTENDER_TableProperties.Rows[0]?.SetModified();
			}
			catch { /* do nothing */ }
		}

		/// <summary>
		/// Retrieves list of tables in the open data source.
		/// </summary>
		/// <param name="serializer">Database Data Provider</param>
		/// <returns><see cref="List{T}"/> of <see cref="Tuple{T1,T2}"/>. Null if an error occurred.</returns>
		public List<Tuple<string, TableUsageTypes>> ListTables(IDataBuilderDatabaseSerializer serializer)
		{
			if (serializer == null)
				return null;

			return serializer.ListTables();
		}
		#endregion

		#region public methods, general manipulation
		/// <summary>
		/// Copies a <see cref="DataTable"/> and accompanying schema (<see cref="BtDataSet"/>).
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <returns>A <see cref="DataSet"/> containing the copies.</returns>
		public BtDataSet CopyTableAndSchema(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "Invalid table name");
				return null;
			}
			if (!_dataSet.Tables.Contains(tableName))
				return null;

			BtDataSet newDataSet = new BtDataSet();

			DataTable copy = _dataSet.Tables[tableName].Copy();
			newDataSet.Tables.Add(copy);

			DataRow r = _dataSet.GetTableProperties(copy.TableName);
			if (r != null)
				newDataSet._BARTENDER_TableProperties.Rows.Add(r.ItemArray);

			DataRow[] rows = _dataSet.GetTableColumnProperties(copy.TableName);
			if (rows != null)
			{
				foreach (DataRow row in rows)
					newDataSet._BARTENDER_ColumnProperties.Rows.Add(row.ItemArray);
			}
			newDataSet.AcceptChanges();

			return newDataSet;
		}

		/// <summary>
		/// Copies in existing <see cref="DataTable"/> and schema (<see cref="BtDataSet"/>).
		/// </summary>
		/// <param name="aDataSet"><see cref="DataSet"/> containing tables to import into current.</param>
		/// <param name="isForControl">Indicates tables being added are used internally by control.</param>
		/// <returns>Indicator of success - True if data was copied, False otherwise.</returns>
		public bool ImportDataSet(DataSet aDataSet, bool isForControl)
		{
			if (aDataSet == null)
			{
				_logger.Assert("null DataSet");
				return false;
			}

			bool retVal = true;

			// The tables are collected before any are moved, because removing a table from the
			// source collection while enumerating it would throw.
			List<DataTable> tablesToImport = new List<DataTable>();

			foreach (DataTable dt in aDataSet.Tables)
			{
				// Tables whose first column name starts with two underscores have every column
				// renamed to its caption, putting the readable names back before the import.
				if (dt.Columns != null && dt.Columns.Count > 0 && !string.IsNullOrWhiteSpace(dt.Columns[0].ColumnName) &&
					dt.Columns[0].ColumnName.StartsWith("__"))
				{
					foreach (DataColumn dc in dt.Columns)
					{
						dc.ColumnName = dc.Caption;
					}
				}
				tablesToImport.Add(dt);
			}

			foreach (DataTable dt in tablesToImport)
			{
				if (ContainsTable(dt.TableName))
				{
					// A name clash skips the incoming table unless it is for the control, in which
					// case the existing table is replaced.
					if (!isForControl)
						continue;

					RemoveTable(dt.TableName);
				}

				aDataSet.Tables.Remove(dt);
				// The table must leave its source data set before it can be added here, since a
				// DataTable belongs to one data set at a time. Once any add fails, retVal stays
				// false, so no later table is marked as loaded.
				retVal &= AddExistingTable(dt, isForControl);
				if (retVal)
					_tableStateCurator.MarkLoaded(dt.TableName);
			}
			return retVal;
		}

		/// <summary>
		/// Imports a table and accompanying schema from another (hopefully) BtDataSet
		/// </summary>
		/// <param name="dsOther">Other data set</param>
		/// <param name="tableNamer">Object to ensure table name is unique</param>
		/// <returns>True if accepted, False otherwise</returns>
		public bool ImportTableAndSchema(BtDataSet dsOther, IUniqueTableNamer tableNamer)
		{
			if (dsOther == null || dsOther.Tables == null)
			{
				_logger.Assert(false, "Invalid Parameter");
				return false;
			}

			BtDataSetAdapter foreignDataSetWrapper = new BtDataSetAdapter(dsOther);
			// Only the first user table of the other data set is imported.
			DataTable sourceTable = foreignDataSetWrapper.FirstNonSchemaTable(); // copy all is not supported in this context
			if (sourceTable == null)
			{
				_logger.Assert(false, "Table not found");
				return false;
			}

			TableUsageTypes usageType = foreignDataSetWrapper.GetTableUsageType(sourceTable.TableName);

			// If import has mapping record, and the table name is used, re-name
			if (_dataSet.Tables.Contains(sourceTable.TableName))
				foreignDataSetWrapper.RenameTable(sourceTable.TableName,
					tableNamer.NextTableName(foreignDataSetWrapper.GetTableUsageType(sourceTable.TableName)));

			// If we have already imported other tables, particularly control tables, we don't
			// want to get confused.
			foreignDataSetWrapper.SetTableProperty(sourceTable.TableName, BtDataSet.TableIsControlColumn, false);
			// The name is reserved so that later imports in the same batch do not get it from the
			// namer.
			tableNamer.ReserveTableName(sourceTable.TableName, usageType);

			try
			{
				_loadingFromOtherBtDataSet = true;
				// The handler skips this add, so the property rows come from the source below and
				// are not built from scratch.
				_dataSet.Tables.Add(sourceTable.Copy());
				DataRow r = dsOther.GetTableProperties(sourceTable.TableName);
				if (r != null)
					_dataSet._BARTENDER_TableProperties.Rows.Add(r.ItemArray);

				DataRow[] rows = dsOther.GetTableColumnProperties(sourceTable.TableName);
				if (rows != null)
				{
					foreach (DataRow row in rows)
						_dataSet._BARTENDER_ColumnProperties.Rows.Add(row.ItemArray);
				}

				_tableStateCurator.MarkLoaded(sourceTable.TableName);
			}
			finally
			{
				_loadingFromOtherBtDataSet = false;
			}
			return true;
		}

		/// <summary>
		/// Maintains integrity among DataTable and property tables and collector object
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void OnTablesCollectionChanged(object sender, CollectionChangeEventArgs e)
		{
			// Loads, and the re-import in ConvertColumnType, fill the property tables themselves,
			// so adding rows here as well would duplicate table and column records.
			if (_loadingFromDatabase)
				return;

			// We are handling DataTables.  Not the property tables, etc.
			if (!(e.Element is DataTable dataTable))
				return;

			if (string.IsNullOrWhiteSpace(dataTable.TableName))
				return;

			if (e.Action == CollectionChangeAction.Add)
			{
				// Tables imported from another data set bring their own property rows, which
				// ImportTableAndSchema copies in after the add, so none are made here.
				if (_loadingFromOtherBtDataSet)
					return;

				// A new table gets a property row holding only its name, plus one column-property
				// row per existing column, so later Find calls by table name or by table and
				// column succeed.
				_dataSet._BARTENDER_TableProperties.Rows.Add(new object[] { dataTable.TableName });
				_tableStateCurator.AddEntry(dataTable.TableName);

				if (dataTable.Columns != null)
				{
					foreach (DataColumn column in dataTable.Columns)
					{
						BtColumnProperties properties = new BtColumnProperties(dataTable.TableName, column);
						_dataSet._BARTENDER_ColumnProperties.Rows.Add(properties.ToArray());
					}
				}
			}
			else if (e.Action == CollectionChangeAction.Remove)
			{
				// The collection has already dropped the table when this runs, so a count of two
				// means only the two property tables remain; both are then emptied outright
				// instead of row by row.
				if (_dataSet.Tables.Count == 2)
				{
					_dataSet._BARTENDER_TableProperties.Clear();
					_dataSet._BARTENDER_ColumnProperties.Clear();
					return;
				}

				DataRow tableRow = _dataSet._BARTENDER_TableProperties.Rows.Find(dataTable.TableName);
				if (tableRow != null)
					_dataSet._BARTENDER_TableProperties.Rows.Remove(tableRow);

				// find columns to remove
				List<DataRow> deletionCandidates = new List<DataRow>();
				foreach (DataRow row in _dataSet._BARTENDER_ColumnProperties.Rows)
				{
					// Table names are compared with case-sensitive string equality here, while the
					// data set itself matches table names without regard to case.
					if (dataTable.TableName == row[BtDataSet.TableNameColumn] as string)
						deletionCandidates.Add(row);
				}
				foreach (DataRow r in deletionCandidates)
				{
					_dataSet._BARTENDER_ColumnProperties.Rows.Remove(r);
				}
			}
		}

		/// <summary>
		/// Retrieves the <see cref="TableUsageTypes"/>. Defaults to User if not set.
		/// </summary>
		/// <param name="dataSet">A <see cref="BtDataSet"/>.</param>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <returns>Property value or null if it isn't found.</returns>
		public static TableUsageTypes GetTableUsageType(BtDataSet dataSet, string tableName)
		{
			object property = GetTableProperty(dataSet, tableName, BtDataSet.TableUsageTypeColumn);
			// A missing, null or unparseable usage type falls back to User; TryParse sets its
			// output to the default value on failure.
			if (property == null || property == DBNull.Value)
				return TableUsageTypes.User;

			TableUsageTypes usageType = TableUsageTypes.User;
			Enum.TryParse(property.ToString(), true, out usageType);
			return usageType;

		}

		/// <summary>
		/// Retrieves the custom table property as a string.
		/// </summary>
		/// <param name="dataSet">A <see cref="BtDataSet"/>.</param>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="propertyName">A <see cref="string"/> - the property name.</param>
		/// <returns>Property value or null if it isn't found.</returns>
		public static object GetTableProperty(BtDataSet dataSet, string tableName, string propertyName)
		{
			if (dataSet == null || string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(propertyName))
			{
				_logger.Assert(false, "invalid parameter");
				return null;
			}
			try
			{
				DataRow row = dataSet._BARTENDER_TableProperties.Rows.Find(tableName);
				if (row == null)
					return null;

				return row[propertyName];
			}
			catch (Exception e)
			{
				_logger.Error(e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}
		}

		/// <summary>
		/// Retrieves the configuration for the datagrid UI component.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <returns>A <see cref="ViewConfig"/> array, or null on error.</returns>
		public byte[] GetTableGridViewConfig(string tableName)
		{
			return GetTableProperty(tableName, BtDataSet.GridViewConfigColumn) as byte[];
		}
		/// <summary>
		/// Retrieves the configuration for the datagrid UI component.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <returns>A <see cref="ViewConfig"/> array, or null on error.</returns>
		public byte[] GetTableGridViewConfigII(string tableName)
		{
			return GetTableProperty(tableName, BtDataSet.GridViewConfigColumnII) as byte[];
		}
		/// <summary>
		/// Retrieves the configuration for the datagrid UI component.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <returns>A <see cref="ViewConfig"/> array, or null on error.</returns>
		public byte[] GetTableGridViewConfigIII(string tableName)
		{
			return GetTableProperty(tableName, BtDataSet.GridViewConfigColumnIII) as byte[];
		}

		/// <summary>
		/// Retrieves the <see cref="TableUsageTypes"/>. Defaults to User if not set.
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <returns>TableUsageType Value</returns>
		public TableUsageTypes GetTableUsageType(string tableName)
		{
			return GetTableUsageType(_dataSet, tableName);
		}

		/// <summary>
		/// Retrieves the last saved current view for the datagrid UI component.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <returns>A <see cref="int"/>, or null on error.</returns>
		public int? GetTableGridCurrentView(string tableName)
		{
			return GetTableProperty(tableName, BtDataSet.CurrentViewPropertyName) as int?;
		}

		/// <summary>
		/// Retrieves the custom table property.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="propertyName">A <see cref="string"/> - the property name.</param>
		/// <returns>Property value or null if it isn't found.</returns>
		public object GetTableProperty(string tableName, string propertyName)
		{
			return GetTableProperty(_dataSet, tableName, propertyName);
		}

		/// <summary>
		/// Sets the configuration for the datagrid UI component.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="config">A <see cref="ViewConfig"/> array.</param>
		/// <returns>True if config was set, false otherwise.</returns>
		public bool SetTableGridViewConfig(string tableName, byte[] config)
		{
			return SetTableProperty(tableName, BtDataSet.GridViewConfigColumn, config);
		}

		/// <summary>
		/// Sets the configuration for the datagrid UI component.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="config">A <see cref="ViewConfig"/> array.</param>
		/// <returns>True if config was set, false otherwise.</returns>
		public bool SetTableGridViewConfigII(string tableName, byte[] config)
		{
			return SetTableProperty(tableName, BtDataSet.GridViewConfigColumnII, config);
		}

		/// <summary>
		/// Sets the configuration for the datagrid UI component.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="config">A <see cref="ViewConfig"/> array.</param>
		/// <returns>True if config was set, false otherwise.</returns>
		public bool SetTableGridViewConfigIII(string tableName, byte[] config)
		{
			return SetTableProperty(tableName, BtDataSet.GridViewConfigColumnIII, config);
		}

		/// <summary>
		/// Sets the current view for the datagrid UI component.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="view">A <see cref="int"/> - the current view index.</param>
		/// <returns>True if it was set, false otherwise.</returns>
		public bool SetTableGridCurrentView(string tableName, int view)
		{
			return SetTableProperty(tableName, BtDataSet.CurrentViewPropertyName, view);
		}

		/// <summary>
		/// Sets a custom table property.  Classification of property types is responsibility of caller.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="propertyName">A <see cref="string"/> - the property name.</param>
		/// <param name="value"></param>
		/// <returns>True if property was set, false otherwise.</returns>
		public bool SetTableProperty(string tableName, string propertyName, object value)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(propertyName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			try
			{
				DataRow row = _dataSet._BARTENDER_TableProperties.Rows.Find(tableName);
				if (row == null)
					return false;

				row[propertyName] = value;
				return true;
			}
			catch (Exception e)
			{
				_logger.Error(e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}
		}

		/// <summary>
		/// Retrieves the custom, column property.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="property">A <see cref="ColumnPropertyName"/>.</param>
		/// <returns>Property value or null if it isn't found.</returns>
		public object GetColumnProperty(string tableName, string columnName, ColumnPropertyName property)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert("invalid parameter");
				return null;
			}
			DataRow row = _dataSet._BARTENDER_ColumnProperties.Rows.Find(new object[]
			{
				tableName,
				columnName
			});
			// The enum name is used as the property-table column name, so the two must match.
			return row == null ? null : row[property.ToString()];
		}

		/// <summary>
		/// Retrieve primary key status
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <param name="columnName">Column Name</param>
		/// <returns>True if primary key, False otherwise</returns>
		public bool GetColumnIsPrimaryKey(string tableName, string columnName)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			DataTable parent = _dataSet.Tables[tableName];
			if (parent == null || parent.PrimaryKey == null)
				return false;

			if (!parent.Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}
			DataColumn column = parent.Columns[columnName];
			if (column == null)
				return false;

			List<DataColumn> keys = new List<DataColumn>(parent.PrimaryKey);
			return keys.Contains(column);
		}

		/// <summary>
		/// Retrieve columns secondary properties from data set
		/// </summary>
		/// <param name="properties">Primary properties, BtColumnProperties with TableName and ColumnName filled out</param>
		/// <returns>True on successful population of BtColumnProperties, False otherwise</returns>
		public bool GetColumnExtendedProperties(BtColumnProperties properties)
		{
			if (properties == null || string.IsNullOrWhiteSpace(properties.TableName) ||
				string.IsNullOrWhiteSpace(properties.ColumnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			DataRow row = _dataSet._BARTENDER_ColumnProperties.Rows.Find(new object[]
			{
				properties.TableName,
				properties.ColumnName
			});
			if (row == null)
				return false;

			bool boolValue;
			// The properties are stored as strings and parsed back. A value that fails to parse
			// leaves the caller's field as it was, while Values is reset to null when nothing is
			// stored.
			if (bool.TryParse(row[BtDataSet.IndexedColumn] as string, out boolValue))
				properties.Indexed = boolValue;

			FieldTypeEnum fieldType;
			if (Enum.TryParse(row[BtDataSet.FieldTypeColumn] as string, out fieldType))
				properties.FieldType = fieldType;

			FormatOptionEnum formatOption;
			if (Enum.TryParse(row[BtDataSet.FormatColumn] as string, out formatOption))
				properties.Format = formatOption;

			object val = row[BtDataSet.DescriptionColumn];
			if (val != DBNull.Value)
				properties.Description = val as string;
			
			val = row[BtDataSet.ValidationColumn];
			if (val != DBNull.Value)
				properties.Validation = val as string;

			val = row[BtDataSet.ValidationErrorMessageColumn];
			if (val != DBNull.Value)
				properties.ValidationErrorMessage = val as string;

			val = row[BtDataSet.ValuesColumn];
			if (val != null && val != DBNull.Value)
				properties.Values = BtColumnProperties.FromValuesString(val as string);
			else
				properties.Values = null;

			return true;
		}

		/// <summary>
		/// Add or remove a column as primary key
		/// </summary>
		/// <param name="tableName">Table name</param>
		/// <param name="columnName">Column Name</param>
		/// <param name="on">Indicator</param>
		/// <returns></returns>
		public bool SetColumnPrimaryKeyState(string tableName, string columnName, bool on)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert("invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}

			DataTable table = _dataSet.Tables[tableName];
			// A table whose PrimaryKey is null is turned down here, which makes the null check
			// further on unreachable.
			if (table == null || table.PrimaryKey == null)
				return false;
			if (!table.Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}

			DataColumn column = table.Columns[columnName];
			if (column == null)
				return false;

			List<DataColumn> keyList = (table.PrimaryKey == null)
				? new List<DataColumn>()
				: new List<DataColumn>(table.PrimaryKey);

			if ((on && keyList.Contains(column)) || (!on && !keyList.Contains(column)))
				return true; // state already set

			if (on)
				keyList.Add(column);
			else
				keyList.Remove(column);

			table.PrimaryKey = keyList.ToArray();
			_tableStateCurator.MarkSchemaChanged(table.TableName);

			return true;
		}

		/// <summary>
		/// Sets the custom, column property.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="property">A <see cref="ColumnPropertyName"/>.</param>
		/// <param name="value"></param>
		/// <returns>True if property was set, false otherwise.</returns>
		public bool SetColumnProperty(string tableName, string columnName, ColumnPropertyName property, object value)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			DataRow row = _dataSet._BARTENDER_ColumnProperties.Rows.Find(new object[]
			{
				tableName,
				columnName
			});
			if (row == null)
				return false;

			object tempValue = value;
			switch (property) // special handling for certain properties
			{
				case ColumnPropertyName.Indexed:
					if (!_dataSet.Tables.Contains(tableName))
					{
						_logger.Assert(false, "table does not exist");
						return false;
					}
					DataTable table = _dataSet.Tables[tableName];
					// Marking a column indexed also requires the live table and column; the flag
					// is set as an extended property on the column, and the property row is
					// updated after.
					if (table == null || table.PrimaryKey == null)
						return false;
					if (!table.Columns.Contains(columnName))
					{
						_logger.Assert(false, "table does not contain column");
						return false;
					}
					DataColumn column = table.Columns[columnName];
					if (column == null)
						return false;
					if (value != null && (bool)value)
						column.ExtendedProperties[BtDataSet.IndexPropertyName] = true;
					else
						column.ExtendedProperties.Remove(BtDataSet.IndexPropertyName);
					break;
				case ColumnPropertyName.Values:
					// A list of values is stored joined with semicolons, for example a;b;c.
					if (value != null && value is List<string> valueList)
						tempValue = string.Join(";", valueList);
					break;
			}
			row[property.ToString()] = tempValue;
			return true;
		}

		/// <summary>
		/// Allows or disallows null value for this <see cref="DataColumn"/> within a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="allow">A <see cref="bool"/> - allow null or not.</param>
		/// <returns>True if property was set, false otherwise.</returns>
		public bool SetColumnAllowDBNull(string tableName, string columnName, bool allow)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			if (!_dataSet.Tables[tableName].Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}

			_dataSet.Tables[tableName].Columns[columnName].AllowDBNull = allow;
			_tableStateCurator.MarkSchemaChanged(tableName);
			return true;
		}

		/// <summary>
		/// Enables this <see cref="DataColumn"/> within a <see cref="DataTable"/> to automatically increment internally when new data is added.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="allow">A <see cref="bool"/> - allow auto increment or not.</param>
		/// <returns>True if property was set, false otherwise.</returns>
		public bool SetColumnAutoIncrement(string tableName, string columnName, bool allow)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			if (!_dataSet.Tables[tableName].Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}

			_dataSet.Tables[tableName].Columns[columnName].AutoIncrement = allow;
			_tableStateCurator.MarkSchemaChanged(tableName);
			return true;
		}

		/// <summary>
		/// Sets the starting value to use when incrementing a <see cref="DataColumn"/> within a <see cref="DataTable"/>. 
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="seed">A <see cref="long"/> - the starting value.</param>
		/// <returns>True if property was set, false otherwise.</returns>
		public bool SetColumnAutoIncrementSeed(string tableName, string columnName, long seed)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			if (!_dataSet.Tables[tableName].Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}

			_dataSet.Tables[tableName].Columns[columnName].AutoIncrementSeed = seed;
			_tableStateCurator.MarkSchemaChanged(tableName);
			return true;
		}

		/// <summary>
		/// Sets the increment to use when incrementing a <see cref="DataColumn"/> within a <see cref="DataTable"/>.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="step">A <see cref="long"/> - the increment step.</param>
		/// <returns>True if property was set, false otherwise.</returns>
		public bool SetColumnAutoIncrementStep(string tableName, string columnName, long step)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			if (!_dataSet.Tables[tableName].Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}

			_dataSet.Tables[tableName].Columns[columnName].AutoIncrementStep = step;
			_tableStateCurator.MarkSchemaChanged(tableName);
			return true;
		}

		/// <summary>
		/// Sets the default value for a <see cref="DataColumn"/>.
		/// </summary>
		/// <param name="tableName">A <see cref="string"/> - the table name.</param>
		/// <param name="columnName">A <see cref="string"/> - the column name.</param>
		/// <param name="defaultValue"></param>
		/// <returns>True if property was set, false otherwise.</returns>
		public bool SetColumnDefaultValue(string tableName, string columnName, object defaultValue)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
				return false;
			if (!_dataSet.Tables.Contains(tableName) || !_dataSet.Tables[tableName].Columns.Contains(columnName))
				return false;

			_dataSet.Tables[tableName].Columns[columnName].DefaultValue = defaultValue;
			_tableStateCurator.MarkSchemaChanged(tableName);
			return true;
		}

		/// <summary>
		/// Setter for <see cref="DataColumn"/> field type extended property, maintained by control
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <param name="columnName">Column Name</param>
		/// <param name="fieldType">Field type to set extended property</param>
		/// <returns>True on success, False otherwise</returns>
		public bool SetColumnFieldTypeProperty(string tableName, string columnName, FieldTypeEnum fieldType)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}

			object prop = GetColumnProperty(tableName, columnName, ColumnPropertyName.FieldType);
			if (prop == null)
				return false;

			FieldTypeEnum currentFieldType;
			// The stored field type and format must both parse before a conversion is tried; when
			// the type is unchanged the column is left alone.
			if (!Enum.TryParse(prop as string, out currentFieldType))
				return false;

			if (currentFieldType == fieldType)
				return true;

			prop = GetColumnProperty(tableName, columnName, ColumnPropertyName.Format);
			if (prop == null)
				return false;

			FormatOptionEnum format;
			if (!Enum.TryParse(prop as string, out format))
				return false;

			return ConvertColumnType(tableName, columnName, fieldType, format);
		}

		/// <summary>
		/// Setter for <see cref="DataColumn"/> maximum width of underlying database field.
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <param name="columnName">Column Name</param>
		/// <param name="maxLength">Number to represent the maximum string width</param>
		/// <returns>True on success, False otherwise</returns>
		public bool SetColumnMaxLength(string tableName, string columnName, int maxLength)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			if (!_dataSet.Tables[tableName].Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}
			_dataSet.Tables[tableName].Columns[columnName].MaxLength = maxLength;
			_tableStateCurator.MarkSchemaChanged(tableName);
			return true;
		}

		/// <summary>
		/// Setter for <see cref="DataColumn"/> unique data indicator.
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <param name="columnName">Column Name</param>
		/// <param name="unique"></param>
		/// <returns></returns>
		public bool SetColumnUnique(string tableName, string columnName, bool unique)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			if (!_dataSet.Tables[tableName].Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}
			_dataSet.Tables[tableName].Columns[columnName].Unique = unique;
			_tableStateCurator.MarkSchemaChanged(tableName);
			return true;
		}

		/// <summary>
		/// Replaces the selected column with a new column having extended properties of String,
		/// Numeric Width:0, Numeric Precision: Number of digits.  After adding the new column the
		/// name of the column is changed, the original column is removed, and the new column
		/// is renamed to the original name.
		/// </summary>
		/// <param name="tableName">Name of DataTable</param>
		/// <param name="columnName">Name of DataColumn</param>
		/// <returns>Success or error</returns>
		public bool ResolveNumericColumn(string tableName, string columnName)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}

			object prop = GetColumnProperty(tableName, columnName, ColumnPropertyName.FieldType);
			if (prop == null)
				return false;

			FieldTypeEnum currentFieldType;
			if (!Enum.TryParse(prop as string, out currentFieldType))
				return false;

			prop = GetColumnProperty(tableName, columnName, ColumnPropertyName.Format);
			if (prop == null)
				return false;

			FormatOptionEnum format;
			if (!Enum.TryParse(prop as string, out format))
				return false;

			// The column is converted to the type it already has, which rebuilds it with the
			// current field type and format.
			return ConvertColumnType(tableName, columnName, currentFieldType, format);
		}

		/// <summary>
		/// Replaces the selected column with a column having new properties. After adding the new column the
		/// name of the column is changed, the original column is removed, and the new column
		/// is renamed to the original name.
		/// </summary>
		/// <param name="tableName">Name of DataTable</param>
		/// <param name="columnName">Name of DataColumn</param>
		/// <param name="fieldType">Field Type for new DataColumn</param>
		/// <param name="optionEnum">FormatOption for new DataColumn</param>
		/// <returns>Success or error</returns>
		public bool ConvertColumnType(string tableName, string columnName, FieldTypeEnum fieldType, FormatOptionEnum optionEnum)
		{
			if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			if (!_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table does not exist");
				return false;
			}
			DataTable table = _dataSet.Tables[tableName];
			if (table == null)
				return false;

			if (!table.Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}
			DataColumn column = table.Columns[columnName];
			if (column == null)
				return false;

			Type newType = BtColumnProperties.FieldTypeToDataType(fieldType, optionEnum);
			// The converted copy is built before the live table is cleared, so a conversion that
			// throws leaves the original rows intact.
			DataTable dtableRefreshed = CopyTableWithNewColumnType(table, columnName, newType,
				fieldType == FieldTypeEnum.AutoNumber);
			table.Rows.Clear();

			// The new column is copied out of the converted clone so it keeps the relaxed settings
			// and the new type. It is put back at the old ordinal after the old column is removed
			// with its properties kept.
			DataColumn newColumn = CopyDataColumn(dtableRefreshed.Columns[columnName]);
			int ordinal = column.Ordinal;
			bool isPrimaryKey = GetColumnIsPrimaryKey(tableName, columnName);
			if (isPrimaryKey)
				SetColumnPrimaryKeyState(tableName, columnName, false);

			if (!RemoveColumn(tableName, columnName, false))
				return false;

			table.Columns.Add(newColumn);
			newColumn.SetOrdinal(ordinal);

			// Key membership is restored only if the converted values are all non-null and
			// distinct, which CanColumnBePrimaryKey checks on the converted copy.
			if (isPrimaryKey && CanColumnBePrimaryKey(dtableRefreshed, columnName))
				SetColumnPrimaryKeyState(tableName, columnName, true);

			// fill in new rows
			if (dtableRefreshed != null)
			{
				try
				{
					// This flag keeps the collection-changed handler out of the row re-import; the
					// property row for the column was kept, so only the field type needs updating.
					_loadingFromDatabase = true;
					foreach (DataRow row in dtableRefreshed.Rows)
					{
						table.ImportRow(row);
					}
				}
				catch (Exception e)
				{
					_logger.Error(e.Message);
					throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
				}
				finally
				{
					_loadingFromDatabase = false;
				}
			}

			bool retVal = SetColumnProperty(tableName, columnName, ColumnPropertyName.FieldType, fieldType.ToString());
			if (retVal)
				_tableStateCurator.MarkSchemaChanged(tableName);

			return retVal;
		}

		/// <summary>
		/// Confirms the unique nature of a column to be used as primary key
		/// </summary>
		/// <param name="parent">Parent <see cref="DataTable"/></param>
		/// <param name="columnName">Column name</param>
		/// <returns>True if column can be primary key, False otherwise</returns>
		private bool CanColumnBePrimaryKey(DataTable parent, string columnName)
		{
			if (parent == null || string.IsNullOrWhiteSpace(columnName))
			{
				_logger.Assert("invalid parameter");
				return false;
			}

			if (!parent.Columns.Contains(columnName))
			{
				_logger.Assert(false, "table does not contain column");
				return false;
			}

			DataColumn column = parent.Columns[columnName];
			if (column == null)
				return false;

			List<string> keySimulator = new List<string>();

			foreach (DataRow row in parent.Rows)
			{
				if (row.IsNull(column))
					return false;

				// Values are compared as strings, so values of different types that print alike
				// count as duplicates.
				string keyValue = row[column].ToString();
				if (keySimulator.Contains(keyValue))
					return false;

				keySimulator.Add(keyValue);
			}
			return true;
		}

		#endregion

		#region database datatable operations
		/// <summary>
		/// Retrieves the <see cref="BtDataSet"/> database property.  
		/// </summary>
		/// <param name="dataSet">A <see cref="BtDataSet"/>.</param>
		/// <param name="propertyName">A <see cref="string"/> - the property name.</param>
		/// <returns>Property value or null if it isn't found.</returns>
		public static object GetDatabaseProperty(BtDataSet dataSet, string propertyName)
		{
			if (dataSet == null || string.IsNullOrWhiteSpace(propertyName))
			{
				_logger.Assert(false, "invalid parameter");
				return null;
			}
			try
			{
				DataRow row = dataSet._BARTENDER_DatabaseProperties.Rows.Find(propertyName);
				if (row == null)
					return null;

				return row[BtDataSet.ValueColumn];
			}
			catch (Exception e)
			{
				_logger.Error(e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}
		}

		/// <summary>
		/// Gets the URI for the document in the File System. Defined on load of a document from disk.
		/// </summary>
		/// <returns>FileSystem Document URI.</returns>
		public string GetDatabaseFileSystemFileName()
		{
			object property = GetDatabaseProperty(_dataSet, BtDataSet.FileNamePropertyName);
			if (property == null || property == DBNull.Value)
				return null;

			return property.ToString();
		}

		/// <summary>
		/// Gets the version of BarTender to support the document definition.
		/// </summary>
		/// <returns>Version for supporting definition.</returns>
		public string GetDatabaseSchemaVersion()
		{
			object property = GetDatabaseProperty(_dataSet, BtDataSet.SchemaVersionPropertyName);
			if (property == null || property == DBNull.Value)
				return null;

			return property.ToString();
		}

		/// <summary>
		/// Sets the <see cref="BtDataSet"/> database property.
		/// </summary>
		/// <param name="dataSet">A <see cref="BtDataSet"/>.</param>
		/// <param name="propertyName">A <see cref="string"/> - the property name.</param>
		/// <param name="value"></param>
		/// <returns>True if property was set, false otherwise.</returns>
		public static bool SetDatabaseProperty(BtDataSet dataSet, string propertyName, object value)
		{
			if (dataSet == null || string.IsNullOrWhiteSpace(propertyName))
			{
				_logger.Assert(false, "invalid parameter");
				return false;
			}
			try
			{
				DataRow row = dataSet._BARTENDER_DatabaseProperties.Rows.Find(propertyName);
				if (row == null)
				{
					// A property that is not there yet is added as a new name/value row instead of
					// failing.
					row = dataSet._BARTENDER_DatabaseProperties.NewRow();
					row.SetField(BtDataSet.NameColumn, propertyName);
					row.SetField<object>(BtDataSet.ValueColumn, value);
					dataSet._BARTENDER_DatabaseProperties.Rows.Add(row);
				}
				else
					row.SetField<object>(BtDataSet.ValueColumn, value);

				return true;
			}
			catch (Exception e)
			{
				_logger.Error(e.Message);
				throw new DataBuilderDatabaseException(e, DataBuilderDatabaseErrorCode.None);
			}
		}

		/// <summary>
		/// Represents the URI for the current document defined on load of a document on disk
		/// </summary>
		/// <param name="fileName">File URI</param>
		/// <returns>True on success, False otherwise</returns>
		public bool SetDatabaseFileSystemFileName(string fileName)
		{
			if (string.IsNullOrWhiteSpace(fileName))
			{
				_logger.Assert(false, "Invalid File Name parameter");
				return false;
			}

			return SetDatabaseProperty(_dataSet, BtDataSet.FileNamePropertyName, fileName);
		}

		/// <summary>
		/// Represents the versiion of BarTender to support the document definition
		/// </summary>
		/// <param name="version">Version</param>
		/// <returns>True on success, False otherwise</returns>
		public bool SetDatabaseSchemaVersion(string version)
		{
			if (string.IsNullOrWhiteSpace(version))
			{
				_logger.Assert(false, "Invalid File Name parameter");
				return false;
			}

			return SetDatabaseProperty(_dataSet, BtDataSet.SchemaVersionPropertyName, version);
		}

		/// <summary>
		/// Quantity of predefined columns
		/// </summary>
		public static int CommonColumnCount => _commonPredefinedColumns?.Count ?? 0;

		/// <summary>
		/// Width of the ID and Category columns
		/// </summary>
		public static int IdColumnSize = 64;

		/// <summary>
		/// Column names used by BarTender core functionality
		/// </summary>
		/// <param name="columnName"><see cref="string"/></param>
		/// <returns><see cref="bool"/></returns>
		public static bool IsCommonColumn(string columnName)
		{
			if (string.IsNullOrWhiteSpace(columnName))
				return false;

			// The match ignores case, so "id" counts as the ID column.
			return _commonPredefinedColumns.Any(c =>
				string.Compare(c.Item1, columnName, StringComparison.InvariantCultureIgnoreCase) == 0);
		}

		/// <summary>
		/// Update the column names to reflect appopriate language display names.
		/// </summary>
		/// <param name="translationTable">A data table sporting language codes as column names</param>
		/// <returns><see cref="bool"/></returns>
		public static bool LoadLanguageDisplayNames(DataTable translationTable)
		{
			if (translationTable == null || translationTable.Columns.Count == 0)
				return false;

			foreach (DataColumn column in translationTable.Columns)
			{
				string name = DataBuilderLanguageService.Instance.GetLanguageDisplayName(column.ColumnName);
				if (!string.IsNullOrWhiteSpace(name))
					column.Caption = name;
			}

			return true;
		}

		/// <summary>
		/// Helper method to add a translation record to our translation table from
		/// any user interface. 
		/// </summary>
		/// <param name="table">Data Table</param>
		/// <param name="phrase">Value to be added to translation table</param>
		/// <param name="id">Unique ID of value being provided in base language</param>
		/// <param name="language">The language to which the phrase applies.</param>
		/// <param name="category">Context indicator is a phrase has multiple representation</param>
		/// <param name="tags">A tag that allows specification of posibilities</param>
		/// <param name="comments">Reminders for developer in case they do not accompany state changes to program</param>
		/// <returns>Success or error</returns>
		/// <remarks>Indexed columns in the table <b>must</b> be [ID], [Comments], [Category] and [Tags]. 
		/// All other columns in the table are considered candidates as languages to display on the 
		/// label, unless a column matches the name of a primary language.</remarks>
		public static bool AddPhrase(DataTable table, string phrase, string id, string language,
			string category, List<string> tags, string comments)
		{
			if (table == null || string.IsNullOrWhiteSpace(phrase) || string.IsNullOrWhiteSpace(id))
			{
				_logger.Assert(false, "Invalid Parameter");
				return false;
			}
			if (!table.Columns.Contains(IdColumnName) || !table.Columns.Contains(CategoryColumnName) ||
				!table.Columns.Contains(CommentsColumnName) || !table.Columns.Contains(TagsColumnName))
			{
				_logger.Assert(false, "Invalid Table");
				return false;
			}

			// use the current system language if it isn't supplied
			if (string.IsNullOrWhiteSpace(language))
				language = System.Globalization.CultureInfo.CurrentCulture.Name;

			// use the core support library to retrieve the appropriate display name for the
			// translatable language
			string translatedLanguage = DataBuilderLanguageService.Instance.GetLanguageDisplayName(language);

			// add column for language if it doesn't exist
			if (!table.Columns.Cast<DataColumn>().Any(c =>
				c.ColumnName.Equals(language, StringComparison.OrdinalIgnoreCase)))
			{
				// Get the ordinal of the last non-common column so we can set our new one down against the right direction
				int lastLanguageOrdinal =
					table.MaxOrdinal(c => !IsCommonColumn(c.ColumnName));
				DataColumn newColumn = new DataColumn(language, typeof(string));
				newColumn.Caption = translatedLanguage;
				table.Columns.Add(newColumn);
				newColumn.SetOrdinal(lastLanguageOrdinal + 1);
			}

			// create and add new row
			DataRow row = table.NewRow();
			row[IdColumnName] = id;
			row[language] = phrase;
			// When the phrase is in another language, the current-culture column gets a single
			// space so the row is not left with a null there. This assumes that column exists.
			if (!language.Equals(System.Globalization.CultureInfo.CurrentCulture.Name,
					StringComparison.OrdinalIgnoreCase))
				row[System.Globalization.CultureInfo.CurrentCulture.Name] = " ";
			if (!string.IsNullOrWhiteSpace(category))
				row[CategoryColumnName] = category;
			if (!string.IsNullOrWhiteSpace(comments))
				row[CommentsColumnName] = comments;

			if (tags != null && tags.Count > 0)
				row[TagsColumnName] = $"{TagsDelimiter}{string.Join(TagsDelimiter, tags.ToArray())}{TagsDelimiter}";

			table.Rows.Add(row);

			return true;
		}

		/// <summary>
		/// Add predefined columns to language based tables
		/// </summary>
		/// <param name="table"></param>
		public static void PrepareIdColumn(DataTable table)
		{
			if (table == null || table.Columns.Contains(IdColumnName))
				return;

			Tuple<string, int> col = _commonPredefinedColumns.FirstOrDefault(c => c.Item1.Equals(IdColumnName));
			if (col == null)
				return;

			DataColumn idColumn = new DataColumn(col.Item1, typeof(string));
			idColumn.MaxLength = col.Item2;
			table.Columns.Add(idColumn);
			// Unique and non-null are set after the add, and the column then becomes the sole
			// primary key.
			idColumn.Unique = true;
			idColumn.AllowDBNull = false;

			table.PrimaryKey = new[] { idColumn };
		}

		/// <summary>
		/// The order of this list sets the order of the common columns in new text and image
		/// tables, with ID first.
		/// </summary>
		private static List<Tuple<string, int>> _commonPredefinedColumns =
			new List<Tuple<string, int>>()
			{
				new Tuple<string,int>(IdColumnName, IdColumnSize),
				new Tuple<string, int>(CategoryColumnName, IdColumnSize),
				new Tuple<string,int>(TagsColumnName, 128),
				new Tuple<string,int>(CommentsColumnName, 1024)
			};

		/// <summary>
		/// Add a new String DataTable to DataSet
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <returns>Success or error</returns>
		public DataTable CreateTextTable(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "invalid table name");
				return null;
			}
			if (_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table exists");
				return null;
			}

			DataTable retVal = new DataTable(tableName);
			CreateCommonColumns(retVal);

			// Create a languahe column
			DataColumn newColumn = new DataColumn(System.Globalization.CultureInfo.CurrentCulture.Name, typeof(string));
			newColumn.Caption = DataBuilderLanguageService.Instance.GetLanguageDisplayName(newColumn.ColumnName);
			newColumn.MaxLength = -1;
			newColumn.Unique = false;
			newColumn.AllowDBNull = true;
			retVal.Columns.Add(newColumn);
			// The language column is placed at ordinal 1, right after ID and ahead of the other
			// common columns.
			newColumn.SetOrdinal(1);

			// The table is built completely before it is added, so the handler records all of its
			// columns in the column properties.
			_dataSet.Tables.Add(retVal);
			SetTableProperty(tableName, BtDataSet.TableUsageTypeColumn, TableUsageTypes.TextStrings);
			return retVal;
		}

		/// <summary>
		/// Add a new Image table to the DataSet
		/// </summary>
		/// <param name="tableName">Table Name</param>
		/// <returns>DataTable successfully created, null otherwise</returns>
		public DataTable CreateImageTable(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				_logger.Assert(false, "invalid table name");
				return null;
			}
			if (_dataSet.Tables.Contains(tableName))
			{
				_logger.Assert(false, "table exists");
				return null;
			}

			DataTable retVal = new DataTable(tableName);
			CreateCommonColumns(retVal);

			// We need to establish a culture specific language field name
			DataColumn pictureColumn = new DataColumn(System.Globalization.CultureInfo.CurrentCulture.Name, typeof(byte[]));
			pictureColumn.Caption = DataBuilderLanguageService.Instance.GetLanguageDisplayName(pictureColumn.ColumnName);
			pictureColumn.AllowDBNull = false;
			retVal.Columns.Add(pictureColumn);
			pictureColumn.SetOrdinal(1);

			_dataSet.Tables.Add(retVal);
			SetTableProperty(tableName, BtDataSet.TableUsageTypeColumn, TableUsageTypes.Picture);
			return retVal;
		}

		/// <summary>
		/// Helper method to ensure all new internal tables <b>ID</b> and <b>Comments</b>
		/// columns in certain sequence
		/// </summary>
		/// <param name="table">Table Object to configure</param>
		private void CreateCommonColumns(DataTable table)
		{
			foreach (var col in _commonPredefinedColumns)
			{
				if (col.Item1.Equals(IdColumnName))
					PrepareIdColumn(table);
				else
				{
					DataColumn tempIndexedColumn = new DataColumn(col.Item1, typeof(string));
					tempIndexedColumn.MaxLength = col.Item2;
					table.Columns.Add(tempIndexedColumn);
				}
			}
		}

		/// <summary>
		/// Checks for data in the language specific column(s)
		/// </summary>
		/// <param name="tableName">Table name</param>
		/// <returns>True if primary language specific column(s) has data, False otherwise</returns>
		public bool TableHasLanguageData(string tableName)
		{
			DataTable table = GetTable(tableName);
			if (table == null || table.Rows == null || table.Rows.Count == 0)
				return false;

			List<DataColumn> languageColumns =
				table.Columns.Cast<DataColumn>().Where(c => !IsCommonColumn(c.ColumnName)).ToList();
			if (languageColumns == null || languageColumns.Count == 0)
				return false;

			foreach (DataRow row in table.Rows)
			{
				foreach (DataColumn languageColumn in languageColumns)
				{
					// Deleted rows are skipped because reading their current values would throw.
					if (row.RowState.HasFlag(DataRowState.Deleted))
						continue;

					if (!row.IsNull(languageColumn) && !string.IsNullOrWhiteSpace(row[languageColumn].ToString()))
						return true;
				}
			}
			return false;
		}
		#endregion
	}

}
