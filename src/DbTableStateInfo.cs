/*
 * Tracks one table's pending changes: deletion, schema change, clearing and rename, where rename
 * is derived by comparing OriginalName with CurrentName. Deletion masks the schema and rename
 * flags. ClearStateChanges accepts the changes by resetting those flags and making the current
 * name the original.
 */
using System;

namespace Seagull.Data.DataBuilder
{
	/// <summary>
	/// This class is used to manage our loading and various states of database tables.
	/// </summary>
	public class DbTableStateInfo
	{
		private bool	_schemaChanged = false;
		
		//----------------------------------------------------------------------------------------------------
		public string OriginalName { get; private set; }

		//----------------------------------------------------------------------------------------------------
		public string CurrentName { get; set; } = null;

		//----------------------------------------------------------------------------------------------------
		public bool IsDeleted { get; set; } = false;
		
		//----------------------------------------------------------------------------------------------------
		public bool IsSchemaChanged
		{
			get
			{
				// A deleted table reports no schema change, but the stored flag survives and shows
				// again if IsDeleted is reset.
				if (IsDeleted)
				{
					return false;
				}
				
				return _schemaChanged;
			}
			set
			{
				_schemaChanged = value;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool IsRenamed
		{
			get
			{
				if (IsDeleted)
				{
					return false;
				}
		
				if (string.IsNullOrWhiteSpace(OriginalName))
				{
   					// An entry created with a blank name counts as renamed once it gets a
   					// non-blank name.
   					return !string.IsNullOrWhiteSpace(CurrentName);
				}   
				
				// Equals is case-sensitive, so renaming Orders to ORDERS counts as a rename even
				// though the curator treats both names as one table.
				return !OriginalName.Equals(CurrentName);
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool IsLoaded { get; set; } = false;

		//----------------------------------------------------------------------------------------------------
		public bool IsCleared { get; set; } = false;
		
		//----------------------------------------------------------------------------------------------------
		public DbTableStateInfo(string tableName)
		{
			OriginalName = tableName;
			CurrentName = tableName;
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool NameMatches(string tableName)
		{
			if (string.IsNullOrWhiteSpace(tableName))
			{
				return false;
			}
			
			// Unlike the curator's lookup, this match is case-sensitive.
			return tableName.Equals(CurrentName);
		}
		
		//----------------------------------------------------------------------------------------------------
		public void ClearStateChanges()
		{
			IsDeleted = false;

			// Copying the current name makes IsRenamed false until the next rename; IsLoaded is
			// left untouched.
			OriginalName = CurrentName;
			
			IsSchemaChanged = false;
			
			IsCleared = false;
		}
		
		//----------------------------------------------------------------------------------------------------
		public bool HasStateChanged()
		{
			return IsDeleted || IsRenamed || IsSchemaChanged || IsCleared;
		}
	}
}
