/*
 * Tracks the longest text seen for a string DataColumn, starting from the column's MaxLength. It
 * turns that length into a width that is a whole multiple of SqlDatabase.DefaultStringColumnWidth.
 */
using System;
using System.Data;
using System.Linq;

using Seagull.Data.DataBuilder.SqlServer;

namespace Seagull.Data.DataBuilder
{
	/// <summary>
	/// This class is used to support tracking measured sizes on input/imported string
	///	columns of a DataTable so we can allocate an adequate actual width for the underlying
	///	database table.
	/// </summary>
	//******************************************************************************************************
	public class TextColumnSizeInfo
	{
		private int _measuredSize = 0;

		//----------------------------------------------------------------------------------------------------
		public DataColumn Column { get; private set; }
		
		//----------------------------------------------------------------------------------------------------
		public int Size
		{
			get
			{
				if (Column != null)
				{
					return Column.MaxLength;
				}
				
				// Without a column the size is -1, the same value DataColumn uses for no length
				// limit.
				return -1;
			}
			set
			{
				if (Column != null)
				{
					Column.MaxLength = value;
				}
			}
		}

		//----------------------------------------------------------------------------------------------------
		public int FinalSize
		{
			get
			{
				int FinalSize = SqlDatabase.DefaultStringColumnWidth;
				
				// Example with a default width W: measured sizes up to W give W, W+1 gives 2W, and
				// 2W+1 gives 3W.
				while (FinalSize < _measuredSize)
				{
					FinalSize += SqlDatabase.DefaultStringColumnWidth;
				}
				
				return Math.Max(FinalSize, _measuredSize);
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public TextColumnSizeInfo(DataColumn c)
		{
			Column = c;
			
			_measuredSize = Size;
		}

		//----------------------------------------------------------------------------------------------------
		public void UpdateSize(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return;
			}
			
			// The measure only grows, so shorter values and null or empty ones leave it unchanged.
			_measuredSize = Math.Max(_measuredSize, value.Length);
		}		
	}
}
