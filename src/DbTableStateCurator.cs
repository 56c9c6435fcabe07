/*
 * Keeps one DbTableStateInfo per table and lets callers query and set its flags by table name.
 * Lookups match the entry's current name without regard to case. Every Mark method creates the
 * entry when none matches, so marking an unknown table registers it. A rename changes the name
 * that later lookups must use, while the entry keeps its original name until ClearStateChanges
 * accepts the pending changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Seagull.Data.DataBuilder
{
	/// <summary>
	/// This class is used to manage our loading and clearing flags for each 
	///	 table in a database.
	/// </summary>
	//******************************************************************************************************
	public class DbTableStateCurator : IEnumerable<DbTableStateInfo>
	{
		private List<DbTableStateInfo> _stateList = new List<DbTableStateInfo>();
				
		//----------------------------------------------------------------------------------------------------
		public int Count
		{
			get
			{
				return _stateList.Count;
			}
		}

		//----------------------------------------------------------------------------------------------------
		public bool AllLoaded
		{
			get
			{
				// With fewer than three entries this reports false even when each tracked table is
				// loaded; with three or more it needs every entry to be loaded.
				if (_stateList.Count < 3)
				{
					return false;
				}

				return _stateList.All(s => s.IsLoaded);
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public DbTableStateInfo AddEntry(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return null;
			}
			
			// Reusing a matching entry keeps table names unique ignoring case, so adding Orders
			// after ORDERS returns the existing entry.
			DbTableStateInfo stateInfo = FindElement(tableName);
			
			if (stateInfo == null) 
			{
				stateInfo = new DbTableStateInfo(tableName);
				_stateList.Add(stateInfo);
			}
			
			return stateInfo;
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool IsLoaded(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return false;
			}
			
			DbTableStateInfo stateInfo = FindElement(tableName);
			
			// Unknown tables report false.
			return stateInfo?.IsLoaded ?? false;
		}
		
		//----------------------------------------------------------------------------------------------------
		public void MarkLoaded(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return;
			}
			
			DbTableStateInfo stateInfo = FindElement(tableName);
			
			if (stateInfo == null) 
			{
				// AddEntry repeats the lookup and returns null only for a blank name, which the
				// check above already excludes.
				stateInfo = AddEntry(tableName);
			}
			
			if (stateInfo != null)
			{
				stateInfo.IsLoaded = true;
			}
		}

		//----------------------------------------------------------------------------------------------------
		public bool IsCleared(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return false;
			}
			
			DbTableStateInfo stateInfo = FindElement(tableName);
			
			return stateInfo?.IsCleared ?? false;
		}
		
		//----------------------------------------------------------------------------------------------------
		public void MarkCleared(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return;
			}
			
			DbTableStateInfo stateInfo = FindElement(tableName);
			
			if (stateInfo == null) 
			{
				stateInfo = AddEntry(tableName);
			}
			
			if (stateInfo != null)
			{
				stateInfo.IsCleared = true;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool IsDeleted(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return false;
			}
			
			DbTableStateInfo stateInfo = FindElement(tableName);
			
			return stateInfo?.IsDeleted ?? false;
		}
		
		//----------------------------------------------------------------------------------------------------
		public void MarkDeleted(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return;
			}
			
			DbTableStateInfo stateInfo = FindElement(tableName);
			
			if (stateInfo == null) 
			{
				stateInfo = AddEntry(tableName);
			}
			
			if (stateInfo != null)
			{
				stateInfo.IsDeleted = true;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public void MarkSchemaChanged(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return;
			}

			DbTableStateInfo stateInfo = FindElement(tableName);

			if (stateInfo == null)
			{
				stateInfo = AddEntry(tableName);
			}
			
			if (stateInfo != null)
			{
				stateInfo.IsSchemaChanged = true;
			}
		}

		//----------------------------------------------------------------------------------------------------
		public bool IsRenamed(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return false;
			}
			
			DbTableStateInfo stateInfo = FindElement(tableName);

			// Pass the new name here, because after MarkRenamed the old name no longer finds the
			// entry.
			return stateInfo?.IsRenamed ?? false;
		}
		
		//----------------------------------------------------------------------------------------------------
		public void MarkRenamed(string tableName, string newName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return;
			}
			
			DbTableStateInfo stateInfo = FindElement(tableName);
			
			if (stateInfo == null) 
			{
				stateInfo = AddEntry(tableName);
			}
			
			if (stateInfo != null)
			{
				// Example: MarkRenamed(Orders, Sales) leaves OriginalName as Orders. After that,
				// FindElement(Orders) returns null, FindElement(Sales) returns the entry, and
				// IsRenamed(Sales) is true. A blank newName is stored as it is and leaves the
				// entry unreachable by name.
				stateInfo.CurrentName = newName;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public void Clear()
		{
			// This drops every entry, loaded flags included, unlike ClearStateChanges.
			_stateList.Clear();
		}
		
		//----------------------------------------------------------------------------------------------------
		public void ClearStateChanges()
		{
			// Accepts pending renames, deletions, schema changes and clears on every entry but
			// keeps IsLoaded, so loaded tables stay loaded.
			_stateList.ForEach(s => s.ClearStateChanges());
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool HasStateChanges()
		{
			// Loading alone does not count as a change, since HasStateChanged ignores IsLoaded.
			return _stateList.Any(item => item.HasStateChanged());
		}
		
		//----------------------------------------------------------------------------------------------------
		public DbTableStateInfo FindElement(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return null;
			}
			
			// Comparing with ignoreCase true makes Orders and ORDERS the same table, and the first
			// match in insertion order wins.
			return _stateList.FirstOrDefault(item => string.Compare(item.CurrentName, tableName, true) == 0);
		}
		
		//----------------------------------------------------------------------------------------------------
		#region IEnumerable<DbTableStateInfo> Members
	
		public IEnumerator<DbTableStateInfo> GetEnumerator()
		{
			// This enumerates the live list, so marking a new table during a foreach over the
			// curator throws.
			return _stateList.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return _stateList.GetEnumerator();
		}

		#endregion
	}
}
