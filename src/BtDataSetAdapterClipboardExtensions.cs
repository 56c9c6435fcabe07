/*
 * Moves a BtDataSetAdapter table between the Windows clipboard and the program. CopyToClipboard
 * stores a copy of one table and its schema under the custom BtDataSetFormat,
 * CanPasteFromClipboard checks for that format, and GetDataSetFromClipboard reads it back as a
 * BtDataSet. Invalid input gives false or null. Clipboard failures while copying or reading are
 * rethrown wrapped in DataBuilderDatabaseException.
 */
using System;
using System.Windows.Forms;

using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder
{
	public static class BtDataSetAdapterClipboardExtensions
	{
		public static bool CopyToClipboard(this BtDataSetAdapter adapter, string tableName)
		{
			Log log = new Log();
			
			try
			{
				if (adapter == null || string.IsNullOrWhiteSpace(tableName))
				{
					log.Assert(false, "Invalid parameter");
					return false;
				}
				
				var copyDataSet = adapter.CopyTableAndSchema(tableName);
				
				if (copyDataSet == null)
				{
					return false;
				}
				
				Clipboard.SetDataObject(new DataObject(BtDataSetFormat.Name, copyDataSet));
				
				return true;
			}
			catch (Exception ex)
			{
				log.Assert(false, ex.Message);
				
				throw new DataBuilderDatabaseException(ex);
			}
		}

		public static bool CanPasteFromClipboard(this BtDataSetAdapter adapter)
		{
			bool hasData = false;

			try
			{
				// Any exception from the clipboard is swallowed here, so callers see false rather
				// than an error.
				hasData = Clipboard.ContainsData(BtDataSetFormat.Name);
			}
			catch
			{}

			return hasData;
		}
		
		public static BtDataSet GetDataSetFromClipboard(this BtDataSetAdapter adapter)
		{
			if (!adapter.CanPasteFromClipboard())
			{
				return null;
			}
			
			Log log = new Log();
			
			try
			{
				if (adapter == null)
				{
					log.Assert(false, "Invalid parameter");
					return null;
				}
				
				IDataObject dataObj = Clipboard.GetDataObject();
				
				if (dataObj == null)
				{
					return null;
				}

				if (dataObj.GetDataPresent(BtDataSetFormat.Name))
				{
					// Data stored under the format that is not a BtDataSet yields null through the
					// as cast.
					return dataObj.GetData(BtDataSetFormat.Name) as BtDataSet;
				}
			}
			catch (Exception ex)
			{
				log.Assert(ex.Message);

				throw new DataBuilderDatabaseException(ex);
			}
			
			return null;
		}

		public static DataFormats.Format BtDataSetFormat = new DataFormats.Format("BtDataSet", 70727432);
	}
}
