using System;
using System.Collections.Generic;
using System.Linq;

using Seagull.Framework.Logging;

namespace Seagull.Data.DataBuilder
{
	/// <summary>
	/// Used to convert a BtDataSet to and from a serialized formatted byte[].
	/// </summary>
	//******************************************************************************************************
	public static class BtDataSetFormatSerializer
	{
		/// <summary>
		/// Holds at most one converter per version; the first one registered wins.
		/// </summary>
		private static List<IConvertBtDataSetFormatBytes> _converters = new List<IConvertBtDataSetFormatBytes>();
		private static Log _logger = new Log();
		
		//----------------------------------------------------------------------------------------------------
		private static BtDataSetStorageVersions CurrentVersion
		{
			get
			{
				return BtDataSetStorageVersions.Two;
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		static BtDataSetFormatSerializer()
		{
			// These two cover versions Two and Final. Their order matters only if a duplicate
			// version is added.
			AddConverter(new BtDataSetFormatConverter());
			AddConverter(new BtDataSetFormatConverterXml());
		}

		//----------------------------------------------------------------------------------------------------
		public static void AddConverter(IConvertBtDataSetFormatBytes converter)
		{
			if (converter == null)
			{
				_logger.Assert(false, "Invalid parameter");
				return;
			}
			
			// A second converter for a version already registered is ignored without any log.
			if (!_converters.Any(con => con.SupportedVersion == converter.SupportedVersion))
			{
				_converters.Add(converter);
			}
		}
		
		//----------------------------------------------------------------------------------------------------
		/// <summary>
		/// De-Serializes a byte[] into a BtDataSet
		/// </summary>
		/// <param name="byteArray">Input byte[] to convert</param>
		/// <returns>The new BtDataSet</returns>
		//----------------------------------------------------------------------------------------------------
		public static BtDataSet DeserializeBytes(byte[] byteArray, BtDataSetStorageVersions inputVersion)
		{
			// A failure gives an empty set, not null: null input, an unknown version and
			// exceptions all end that way.
			if (byteArray == null)
			{
				_logger.Assert(false, "Null input byte[] array");
				return new BtDataSet();  // return an empty set in this case
			}
			
			try
			{
				// Version One has no converter unless one was added, so it ends in the assert
				// below.
				var converter = _converters.FirstOrDefault(con => con.SupportedVersion == inputVersion);
				
				if (converter != null)
				{
					// This means no conversion is taking place, so we
					//	can use this call.
					if (converter.SupportedVersion == CurrentVersion && CurrentVersion != BtDataSetStorageVersions.One)
					{
						return converter.DecodeDirectly(byteArray) as BtDataSet;
					}
					
					// If any conversion is needed, we have to go through the
					//	xml route as an intermediate step.
					string btDataSetXml = converter.GetBtDataSetXml(byteArray);
					
					if (!string.IsNullOrWhiteSpace(btDataSetXml))
					{
						var currCon = _converters.FirstOrDefault(con => con.SupportedVersion == CurrentVersion);
						
						if (currCon != null)
						{
							// Other versions are read through XML into a set from the current
							// converter. For example, Final bytes go from UTF-8 text to XML to a
							// BtDataSet.
							return currCon.CreateBtDataSet(btDataSetXml) as BtDataSet;
						}
					}
					else
					{
						_logger.Assert(false, "Could not deserialize BtDataSet Version: {0}", inputVersion);
					}
				}
				else
				{
					_logger.Assert(false, "Could not find converter for BtDataSet Version: {0}", inputVersion);
				}
			}
			catch (Exception ex)
			{
				_logger.Assert(false, ex.Message);
			}
			
			return new BtDataSet();  // return an empty set in this case
		}
		
		//----------------------------------------------------------------------------------------------------
		/// <summary>
		/// Serializes a BtDataSet into a byte[]
		/// </summary>
		/// <param name="outputDataSet">Input BtDataSet to convert</param>
		/// <returns>The new byte[]</returns>
		//----------------------------------------------------------------------------------------------------
		public static byte[] SerializeToBytes(BtDataSet outputDataSet, BtDataSetStorageVersions outputVersion)
		{
			// Returns null on null input or on an exception.
			if (outputDataSet == null)
			{
				_logger.Assert(false, "NULL BtDataSet");
				return null;
			}
			
			try
			{
				var converter = _converters.FirstOrDefault(con => con.SupportedVersion == outputVersion);
				
				// This means no conversion is taking place, so we
				//	can use this call.
				if (converter?.SupportedVersion == CurrentVersion && CurrentVersion != BtDataSetStorageVersions.One)
				{
					return converter.EncodeDirectly(outputDataSet);
				}
				
				// If any conversion is needed, we have to go through the
				//	xml route as an intermediate step.
				string btDataSetXml = BtDataSetFormatConverter.GetBtDataSetXml(outputDataSet);
				
				if (!string.IsNullOrWhiteSpace(btDataSetXml) && converter != null)
				{
					return converter.GetBtDataSetBytes(btDataSetXml);
				}
				else
				{
					_logger.Assert(false, "Could not convert BtDataSet Version: {0}", outputVersion);

					var currCon = _converters.FirstOrDefault(con => con.SupportedVersion == CurrentVersion);

					if (currCon != null)
					{
						// An unregistered version is written in the current version's form
						// instead, so these bytes may not match outputVersion.
						return currCon.GetBtDataSetBytes(btDataSetXml);
					}
					else
					{
						_logger.Assert(false, "NO converter for current BtDataSet Version: {0}", CurrentVersion);
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Assert(false, ex.Message);
			}
			
			return null;
		}
	}
}
