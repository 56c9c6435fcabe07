/*
 * Converts BtDataSet objects for storage version Final, whose bytes are the UTF-8 text of the
 * set's XML with schema. Converting between bytes and string is plain UTF-8 encoding.
 * DecodeDirectly chains that with ReadXml into a new BtDataSet, and EncodeDirectly reuses the XML
 * writer of BtDataSetFormatConverter before encoding the text.
 */
using System;
using System.Data;
using System.IO;
using System.Text;

using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder
{
	//******************************************************************************************************
	internal class BtDataSetFormatConverterXml : IConvertBtDataSetFormatBytes
	{
		//----------------------------------------------------------------------------------------------------
		public BtDataSetStorageVersions SupportedVersion
		{
			get
			{
				return BtDataSetStorageVersions.Final;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		public string GetBtDataSetXml(byte[] btDataSetBytes)
		{
			if (btDataSetBytes == null)
			{
				_logger.Assert(false, "Invalid parameter");
				return null;
			}

			try
			{
				// Invalid UTF-8 sequences do not throw here, because the default UTF8 encoding
				// replaces them with U+FFFD, so damaged bytes show up later as XML parse errors.
				return Encoding.UTF8.GetString(btDataSetBytes);
			}
			catch (Exception ex)
			{
				_logger.Assert(false, ex.Message);
			}
			
			return null;
		}

		//----------------------------------------------------------------------------------------------------
		public byte[] GetBtDataSetBytes(string btDataSetXml)
		{
			// Blank text is refused, so a set whose XML came back empty encodes to null.
			if (string.IsNullOrWhiteSpace(btDataSetXml))
			{
				_logger.Assert(false, "Invalid parameter");
				return null;
			}

			try
			{
				return Encoding.UTF8.GetBytes(btDataSetXml);
			}
			catch (Exception ex)
			{
				_logger.Assert(false, ex.Message);
			}
			
			return null;
		}
		
		//----------------------------------------------------------------------------------------------------
		public object CreateBtDataSet(string btDataSetXml)
		{
			if (string.IsNullOrWhiteSpace(btDataSetXml))
			{
				_logger.Assert(false, "Invalid parameter");
				return null;
			}

			BtDataSet newDataSet = new BtDataSet();
			
			using (StringReader strRead = new StringReader(btDataSetXml))
			{
				newDataSet.ReadXml(strRead);
			}
			
			return newDataSet;
		}

		//----------------------------------------------------------------------------------------------------
		public object DecodeDirectly(byte[] btDataSetBytes)
		{
			if (btDataSetBytes == null)
			{
				_logger.Assert(false, "Null input bytes");
				return null;
			}
			
			// An empty byte array gives an empty string, which CreateBtDataSet's blank check turns
			// into null rather than an empty set.
			string xmlStr = GetBtDataSetXml(btDataSetBytes);
			
			// Malformed XML makes ReadXml throw, and with no catch here the exception reaches the
			// caller.
			return CreateBtDataSet(xmlStr);
		}

		//----------------------------------------------------------------------------------------------------
		public byte[] EncodeDirectly(Object btDataSetObj)
		{
			try
			{
				BtDataSet btDataSet = btDataSetObj as BtDataSet;
				
				if (btDataSet == null)
				{
					_logger.Assert("Invalid BtDataSet parameter");
					return null;
				}
				
				// This writes the schema and declares UTF-8, which matches the encoding used for
				// the bytes.
				string xmlStr = BtDataSetFormatConverter.GetBtDataSetXml(btDataSet);
				
				return GetBtDataSetBytes(xmlStr);
			}
			catch (Exception ex)
			{
				_logger.Assert(false, ex.Message);
			}
			
			return null;
		}
		
		//----------------------------------------------------------------------------------------------------
		private static Log _logger = new Log();		
	}
}
